/*
 * Turns custom mutation methods into GraphQL field resolvers, and runs each such mutation from one
 * resolver call to its payload. Each public factory wraps one of four resolve paths in a
 * FuncFieldResolver, and that resolver builds fresh ResolverArgs on every call. Every path takes
 * the method's declaring type from the request's service provider and puts the database context on
 * the shared base context. It then maps the single mutation argument onto the method's parameters
 * and invokes the method between start and end events from GraphQLCustomMutationEventsFactory. The
 * paths differ only in how they unwrap the return value, and failures inside the call come back as
 * an error payload, not as exceptions.
 */
using GraphQL;
using GraphQL.Resolvers;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.GraphQL.Services.Properties;
using Microsoft.Extensions.DependencyInjection;
using IServiceProvider = System.IServiceProvider;

namespace Briraria.Platform.GraphQL.Services.CustomResolving;

/// <summary>
/// Класс - резолвер для создания пользовательских резолверов мутационных запросов
/// </summary>
public class CustomMutationResolvers : BaseCustomResolvers
{
    #region Перегрузки методов CreateResolverToReturn*

    /// <summary>
    /// Use this factory for methods whose return value the client does not receive: the resolver
    /// answers with a MutationPayload carrying only the mutation id and success.
    /// </summary>
    public static IFieldResolver CreateResolverToReturnVoid(MethodApiInfo apiInfo)
    {
        return new FuncFieldResolver<object>(async resolveContext =>
        {
            var resolverArgs = new ResolverArgs(resolveContext, null);
            return await ResolveVoidAsync(resolverArgs, apiInfo);
        });
    }

    /// <summary>
    /// Use this factory for methods returning a single TEntity, or a Task&lt;TEntity?&gt;, which
    /// becomes the payload data.
    /// </summary>
    public static IFieldResolver CreateResolverToReturnObject<TEntity>(MethodApiInfo apiInfo)
    {
        return new FuncFieldResolver<object>(async resolveContext =>
        {
            var resolverArgs = new ResolverArgs(resolveContext, null);
            return await ResolveObjectAsync<TEntity>(resolverArgs, apiInfo);
        });

    }

    /// <summary>
    /// Use this factory for methods returning an IQueryable&lt;TEntity&gt;, or a task of one, which
    /// the resolver runs as a query.
    /// </summary>
    public static IFieldResolver CreateResolverToReturnList<TEntity>(MethodApiInfo apiInfo)
    {
        return new FuncFieldResolver<object>(async resolveContext =>
        {
            var resolverArgs = new ResolverArgs(resolveContext, null);
            return await ResolveListAsync<TEntity>(resolverArgs, apiInfo);
        });
    }

    /// <summary>
    /// Use this factory for methods returning any IEnumerable&lt;TEntity&gt; directly or through a
    /// task, with no query processing.
    /// </summary>
    public static IFieldResolver CreateResolverToReturnSimpleList<TEntity>(MethodApiInfo apiInfo)
    {
        return new FuncFieldResolver<object>(async resolveContext =>
        {
            var resolverArgs = new ResolverArgs(resolveContext, null);
            return await ResolveSimpleListAsync<TEntity>(resolverArgs, apiInfo);
        });
    }

    #endregion

    /// <summary>
    /// Сформировать аргументы запроса для вызова кастомного метода API, обрабатывающего мутацию
    /// </summary>
    /// <param name="apiInfo">Информация о кастомном методе API</param>
    /// <param name="resolverArgs">Аргументы для вызова резолвера</param>
    /// <returns>Аргументы запроса для вызова кастомного метода API</returns>
    /// <exception cref="CodeException">Исключение, в случае, если аргумент вызова не найден</exception>
    private static MutationMethodArguments GetMethodArguments(
        MethodApiInfo apiInfo,
        ResolverArgs resolverArgs)
    {
        var arguments = new MutationMethodArguments();

        var method = apiInfo.Method;

        var argumentName = GqlFieldNames.MutationArgument;

        var ps = method.GetParameters();

        var resolveContext = resolverArgs.ResolveContext;

        // A null Arguments dictionary is treated the same as a missing key, so either case ends in
        // the exception below.
        var containArgument = resolveContext.Arguments?
                                  .ContainsKey(argumentName) ?? false;

        if (containArgument)
        {
            // The argument is converted to the mapping type named in apiInfo and then cast, so a
            // mapping type that does not implement IMutationArgument fails here with
            // InvalidCastException.
            var value = (IMutationArgument)resolveContext.GetArgument(
                apiInfo.MutationMappingArgType,
                argumentName);

            arguments.SourceMutationArgument = value;

            // MethodArgs gets exactly one entry per method parameter, in declaration order.
            foreach (var p in ps)
            {
                if (MethodArgument.IsCancellationToken(p))
                {
                    // A cancellation token parameter receives the token of the GraphQL request, so
                    // cancelling the request reaches the custom method.
                    arguments.MethodArgs.Add(new MethodArgument(
                        p.ParameterType,
                        p.Name,
                        resolveContext.CancellationToken,
                        true));

                    continue;
                }

                if (MethodArgument.IsBaseContextData(p))
                {
                    arguments.MethodArgs.Add(new MethodArgument(
                        p.ParameterType,
                        p.Name,
                        resolverArgs.BaseContext,
                        true));

                    continue;
                }

                // Every parameter that is neither a token nor base context data gets the same
                // mutation argument object, so a method with two such parameters receives it
                // twice.
                arguments.MethodArgs.Add(new MethodArgument(
                    p.ParameterType,
                    p.Name,
                    arguments.SourceMutationArgument));
            }
        }
        else
        {
            // In the resolve methods this throw happens before StartOperationAsync and outside
            // their try blocks, so no events fire and the exception reaches GraphQL instead of an
            // error payload.
            throw new CodeException(string.Format(
                Resources.ApiCallWithoutArgument,
                GqlRules.ToGqlFieldName(method.Name),
                argumentName));
        }

        return arguments;
    }

    /// <summary>
    /// Разрешить выполнение кастомного запроса мутации
    /// </summary>
    /// <param name="resolverArgs">Аргументы резолвера</param>
    /// <param name="apiInfo">Информация о кастомном методе</param>
    /// <returns>Полезная нагрузка</returns>
    private static async Task<MutationPayload> ResolveVoidAsync(
        ResolverArgs resolverArgs,
        MethodApiInfo apiInfo)
    {
        var method = apiInfo.Method;
        var typeForResolve = method.DeclaringType!;
        var serviceProvider = resolverArgs.ServiceProvider;
        // GetRequiredService throws if the declaring type is not registered, again before any
        // event is started.
        var methodOwner = serviceProvider.GetRequiredService(typeForResolve);
        // Db is set before the arguments are built, so the base context handed to the custom
        // method already carries the database context.
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);

        var arguments = GetMethodArguments(
            apiInfo,
            resolverArgs);

        var payload = new MutationPayload();

        // The client's mutation id is copied first so that it is echoed back in both the success
        // and the error payload.
        payload.ClientMutationId = arguments.SourceMutationArgument.ClientMutationId;
        var apiEventsFactory = serviceProvider.GetRequiredService<GraphQLCustomMutationEventsFactory>();

        var operationArgs = BuildOperationArgs(method, arguments, resolverArgs.BaseContext);

        // StartOperationAsync is outside the try, so if it throws, neither end event is raised.
        await apiEventsFactory.StartOperationAsync(resolverArgs.BaseContext, operationArgs);
        try
        {
            // Task-returning methods are awaited so that their asynchronous exceptions reach the
            // catch below; any Task<T> result is discarded.
            if (typeof(Task).IsAssignableFrom(method.ReturnType))
            {
                await (Task)InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray());
            }
            else
            {
                InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray());
            }

            payload.Success = true;
            // This call is inside the try, so if it throws, OnError and EndFailedOperationAsync
            // also run and both end events are raised for one operation.
            await apiEventsFactory.EndSuccessfulOperationAsync(resolverArgs.BaseContext);
        }
        catch (Exception exc)
        {
            OnError(exc, payload, serviceProvider);
            await apiEventsFactory.EndFailedOperationAsync(resolverArgs.BaseContext, exc);
        }

        return payload;
    }

    /// <summary>
    /// Разрешить выполнение кастомного запроса мутации
    /// </summary>
    /// <param name="resolverArgs">Аргументы резолвера</param>
    /// <param name="apiInfo">Информация о кастомном методе</param>
    /// <returns>Полезная нагрузка</returns>
    private static async Task<MutationPayload<TEntity?>> ResolveObjectAsync<TEntity>(
        ResolverArgs resolverArgs,
        MethodApiInfo apiInfo)
    {
        var method = apiInfo.Method;
        var typeForResolve = method.DeclaringType!;
        var serviceProvider = resolverArgs.ServiceProvider;
        var methodOwner = serviceProvider.GetRequiredService(typeForResolve);
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);

        var arguments = GetMethodArguments(
            apiInfo,
            resolverArgs);

        var payload = new MutationPayload<TEntity?>();

        payload.ClientMutationId = arguments.SourceMutationArgument.ClientMutationId;
        var apiEventsFactory = serviceProvider.GetRequiredService<GraphQLCustomMutationEventsFactory>();

        var operationArgs = BuildOperationArgs(method, arguments, resolverArgs.BaseContext);

        await apiEventsFactory.StartOperationAsync(resolverArgs.BaseContext, operationArgs);
        try
        {
            TEntity? result;
            // Only an exact Task<TEntity> return type matches, because Task<T> is not covariant. A
            // method returning Task<Derived> for TEntity Base takes the else branch, the cast of
            // the task to TEntity throws, and the client gets an error payload.
            if (typeof(Task<TEntity?>).IsAssignableFrom(method.ReturnType))
            {
                result = await (Task<TEntity?>)InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray());
            }
            else
            {
                result = (TEntity?)InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray());
            }

            // A null result is stored as is, so a successful payload may carry no data.
            payload.SetDataTyped(result);
            payload.Success = true;
            await apiEventsFactory.EndSuccessfulOperationAsync(resolverArgs.BaseContext);
        }
        catch (Exception exc)
        {
            OnError(exc, payload, serviceProvider);
            await apiEventsFactory.EndFailedOperationAsync(resolverArgs.BaseContext, exc);
        }

        return payload;
    }

    private static async Task<MutationPayload<List<TEntity>>> ResolveListAsync<TEntity>(
       ResolverArgs resolverArgs,
       MethodApiInfo apiInfo)
    {
        var method = apiInfo.Method;
        var typeForResolve = method.DeclaringType!;
        var serviceProvider = resolverArgs.ServiceProvider;
        var methodOwner = serviceProvider.GetRequiredService(typeForResolve);
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);

        var arguments = GetMethodArguments(
            apiInfo,
            resolverArgs);

        var payload = new MutationPayload<List<TEntity>>();

        payload.ClientMutationId = arguments.SourceMutationArgument.ClientMutationId;
        var apiEventsFactory = serviceProvider.GetRequiredService<GraphQLCustomMutationEventsFactory>();

        var operationArgs = BuildOperationArgs(method, arguments, resolverArgs.BaseContext);

        await apiEventsFactory.StartOperationAsync(resolverArgs.BaseContext, operationArgs);
        try
        {
            IQueryable<TEntity> result;
            // The match is exact here as well: a method returning Task<IOrderedQueryable<TEntity>>
            // falls to the else branch and fails the cast.
            if (typeof(Task<IQueryable<TEntity>>).IsAssignableFrom(method.ReturnType))
            {
                result = await (Task<IQueryable<TEntity>>)InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray());
            }
            else
            {
                // A method returning List<TEntity> fails this cast, since a list is not an
                // IQueryable; such methods belong on the simple list path.
                result = (IQueryable<TEntity>)InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray());
            }

            var queryContext = new QueryContext<TEntity>(resolverArgs.BaseContext);
            // The query runs here, inside the try, through the ToListAsync extension with a
            // QueryContext built on the same base context, so database errors also become an error
            // payload.
            var resultList = await result.ToListAsync(serviceProvider, queryContext);
            payload.SetDataTyped(resultList);
            payload.Success = true;

            await apiEventsFactory.EndSuccessfulOperationAsync(resolverArgs.BaseContext);
        }
        catch (Exception exc)
        {
            OnError(exc, payload, serviceProvider);
            await apiEventsFactory.EndFailedOperationAsync(resolverArgs.BaseContext, exc);
        }

        return payload;
    }

    private static async Task<MutationPayload<List<TEntity>>> ResolveSimpleListAsync<TEntity>(
       ResolverArgs resolverArgs,
       MethodApiInfo apiInfo)
    {
        var method = apiInfo.Method;
        var typeForResolve = method.DeclaringType!;
        var serviceProvider = resolverArgs.ServiceProvider;
        var methodOwner = serviceProvider.GetRequiredService(typeForResolve);
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);

        var arguments = GetMethodArguments(
            apiInfo,
            resolverArgs);

        var payload = new MutationPayload<List<TEntity>>();

        payload.ClientMutationId = arguments.SourceMutationArgument.ClientMutationId;
        var apiEventsFactory = serviceProvider.GetRequiredService<GraphQLCustomMutationEventsFactory>();

        var operationArgs = BuildOperationArgs(method, arguments, resolverArgs.BaseContext);

        await apiEventsFactory.StartOperationAsync(resolverArgs.BaseContext, operationArgs);
        try
        {
            IEnumerable<TEntity> result;
            // Any Task return type is accepted, and AsObjectTask takes its result as an object
            // before the cast. Because IEnumerable<T> is covariant, a Task<List<Derived>> works
            // here for a reference type TEntity Base, unlike on the object path.
            if (typeof(Task).IsAssignableFrom(method.ReturnType))
            {
                result = (IEnumerable<TEntity>)await ((Task)InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray())!).AsObjectTask();
            }
            else
            {
                result = (IEnumerable<TEntity>)InvokeWrapped(method, methodOwner,
                    arguments.GetMethodArgsValuesArray());
            }

            // ToList runs any deferred enumeration inside the try; a null result makes ToList
            // throw ArgumentNullException, which becomes an error payload.
            payload.SetDataTyped(result.ToList());
            payload.Success = true;

            await apiEventsFactory.EndSuccessfulOperationAsync(resolverArgs.BaseContext);
        }
        catch (Exception exc)
        {
            OnError(exc, payload, serviceProvider);
            await apiEventsFactory.EndFailedOperationAsync(resolverArgs.BaseContext, exc);
        }

        return payload;
    }

    /// <summary>
    /// Gathers what the event factory needs: the method, the values passed to it and the request id
    /// read from the middleware context.
    /// </summary>
    private static GraphQLCustomMutationEventsArgs BuildOperationArgs(MethodInfo methodInfo, MutationMethodArguments arguments, IMiddlewareContext context)
    {
        return new GraphQLCustomMutationEventsArgs()
        {
            Method = methodInfo,
            Parameters = arguments.MethodArgs.Select(x => x.Value).ToArray(),
            RequestId = context.GetRequestId(),
        };
    }

    /// <summary>
    /// Logs the exception with the client's mutation id first, so the original exception is
    /// recorded even if FillWithError changes how it is shown to the client.
    /// </summary>
    private static void OnError(Exception ex,
        MutationPayload payload,
        IServiceProvider serviceProvider)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<CustomMutationResolvers>>();
        logger.LogError(ex, "При выполнении кастомного мутационного запроса с идентификатором {id} " +
                               "произошло необрабатываемое исключение", payload.ClientMutationId);
        payload.FillWithError(ex, serviceProvider);
    }
}
