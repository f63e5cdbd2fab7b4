/*
 * Resolves a field whose source is a mutation payload by calling a service method through
 * reflection and returning its result as T. The method's declaring type is taken from the service
 * provider. Each parameter is filled from the field's GraphQL arguments, the request's
 * cancellation token, the payload's mutation context or the payload itself. A Task<T> result is
 * awaited.
 */
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Resolvers;
using GraphQL;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.GraphQL.Services.CustomResolving
{
    public class CustomPayloadResolver : BaseCustomResolvers
    {
        public static async ValueTask<T> ResolveObjectAsync<T>(ResolverArgs resolverArgs, MethodApiInfo apiInfo)
        {
            var apiMethod = apiInfo.Method;
            object methodOwner = resolverArgs.ServiceProvider.GetRequiredService(apiMethod.DeclaringType!);

            T result;

            var mutationPayload = resolverArgs.ResolveContext.Source as IMutationPayload;

            // Parameters are filled in declaration order, and unmatched ones get null, so the
            // array has one entry per parameter for InvokeWrapped. A supplied GraphQL argument
            // takes priority over the other kinds.
            var methodArgs = new List<object?>();
            foreach (var parameter in apiInfo.Method.GetParameters())
            {
                var fieldName = GqlRules.ToGqlFieldName(parameter.Name!);
                if (resolverArgs.ResolveContext.Arguments?.ContainsKey(fieldName) ?? false)
                {
                    methodArgs.Add(resolverArgs.ResolveContext.GetArgument(parameter.ParameterType, fieldName));
                }
                else if (MethodArgument.IsCancellationToken(parameter))
                {
                    methodArgs.Add(resolverArgs.ResolveContext.CancellationToken);
                }
                else if (MethodArgument.IsBaseContextData(parameter))
                {
                    methodArgs.Add(mutationPayload.GetMutationContext());
                }
                else if (MethodArgument.IsMutationPayloadType(parameter))
                {
                    methodArgs.Add(mutationPayload);
                }
                else
                {
                    methodArgs.Add(null);
                }
            }

            // A method returning Task<T> or a subtype is awaited; any other return value is cast
            // straight to T.
            if (typeof(Task<T>).IsAssignableFrom(apiMethod.ReturnType))
            {
                result = await (Task<T>)BaseCustomResolvers.InvokeWrapped(apiMethod, methodOwner, methodArgs.ToArray());
            }
            else
            {
                result = (T)BaseCustomResolvers.InvokeWrapped(apiMethod, methodOwner, methodArgs.ToArray())!;
            }

            return result;
        }
    }
}
