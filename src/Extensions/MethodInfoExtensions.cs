/*
 * Reflection helpers that call entity-related methods and check whether a method's signature fits
 * batching. InvokePolymorphicAny runs a static query method and fetches the first element of its
 * result through the generic FirstOrDefaultAsync. InvokeHandle calls an instance method with the
 * data context, and IsBatching checks return and parameter types against the known entities.
 */
using System.Reflection;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Extensions;

/// <summary>
/// Расширения для <see cref="MethodInfo"/>.
/// </summary>
public static class MethodInfoExtensions
{
    internal static async Task<object> InvokePolymorphicAny(
        this MethodInfo method, object entity, IServiceProvider provider, IMiddlewareContext baseContext, IDbContext dbContext)
    {
        // The method must be static and take exactly (entity, dbContext). The element type is read
        // from the runtime type of its result, so a null or non-generic result throws here.
        var queryable = method.Invoke(null, [entity, dbContext]);
        var type = queryable.GetType().GetGenericArguments()[0];
        var queryContextType = typeof(QueryContext<>).MakeGenericType(type);
        // Single throws unless exactly one public static FirstOrDefaultAsync with three parameters
        // exists on QueryableExtension.
        var firstOrDefaultMethod = typeof(QueryableExtension)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "FirstOrDefaultAsync" && m.GetParameters().Length == 3);
        firstOrDefaultMethod = firstOrDefaultMethod.MakeGenericMethod(type);
        var queryContext = queryContextType.GetConstructor([typeof(IMiddlewareContext)])
                                    .Invoke([baseContext]);
        // Arguments follow that overload's order: the query, the service provider, then the query
        // context.
        return await ((Task)firstOrDefaultMethod.Invoke(null, [queryable, provider, queryContext])).AsObjectTask();
    }

    internal static Handle InvokeHandle(this MethodInfo method, object entity, IDbContext dbContext)
    {
        // The method is invoked on the entity itself with the data context as its only argument,
        // and its result is cast to Handle.
        return (Handle)method.Invoke(entity, [dbContext]);
    }

    internal static bool IsBatching(this MethodInfo method, List<GqlEntityAdapter> allEntities)
    {
        if (method.ReturnType.IsTaskLookupOrDictionary())
        {
            var genericType = method.ReturnType.GetInnerGenericFirstArgumentType();
            // Keeps the parameters that are generic enumerables whose first type argument equals
            // the type taken from the return type.
            var parameters = method.GetParameters()
                .Where(p =>
                    p.ParameterType.IsGenericType &&
                    p.ParameterType.IsEnumerable() &&
                    p.ParameterType.GetGenericArguments()[0] == genericType)
                .Select(p => p.ParameterType.GetGenericArguments()[0]);
            // Batching requires exactly one such parameter, and its element type's full name must
            // match the CSInterfaceFullName of some entity.
            return parameters.Count() == 1 && allEntities.Any(e => e.Entity.CSInterfaceFullName == parameters.First().FullName);
        }

        return false;
    }
}
