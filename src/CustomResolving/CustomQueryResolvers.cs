/*
 * Builds GraphQL.NET field resolvers that answer a field by calling a service method through
 * reflection, with the call routed through data loaders. Each Create method returns a
 * FuncFieldResolver that wraps the resolve context in a new ResolverArgs. It then hands that to a
 * private Resolve method chosen by the result's shape: one object, an ordered list, a plain list,
 * a paged connection or a keyed batch. Those methods share the same steps: get the declaring
 * service from the service provider, set the database context on the base context, map parameters
 * with GetMethodArguments and build a loader key. They then register a delegate that invokes the
 * method, saves any middleware context and shapes the result.
 */
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.DataLoaders;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Queries;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.Storage.Middleware;
using GraphQL;
using GraphQL.DataLoader;
using GraphQL.Resolvers;
using GraphQL.Types;
using GraphQLParser;
using Briraria.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.GraphQL.Services.CustomResolving;

/// <summary>
/// Custom GraphQL field resolvers.
/// </summary>
public class CustomQueryResolvers : BaseCustomResolvers
{
    /// <summary>
    /// Drops the arguments marked IsTechnicalArg before hashing, so only the remaining values, such
    /// as GraphQL arguments and the owner value, enter the key.
    /// </summary>
    private static (string, string) GetLoaderKeyAndConfigName(MethodApiInfo apiInfo,
        IEnumerable<MethodArgument> arguments, ResolverArgs resolverArgs)
    {
        arguments = arguments.Where(a => !a.IsTechnicalArg);
        return GetLoaderKeyAndConfigName(apiInfo, arguments);
    }

    /// <summary>
    /// Key for batch loaders: it holds the field name, argument types and, with custom arguments, the
    /// arguments' hash, not the source item, so every source item of the same field shares one loader
    /// and its keys are collected into one batch.
    /// </summary>
    private static (string, string) GetLoaderKeyAndConfigName(MethodApiInfo apiInfo, ResolverArgs resolverArgs)
    {
        string loaderBaseKey = apiInfo.FieldName;
        var configName = apiInfo.LoaderConfigName;
        var argTypesKey = $"{loaderBaseKey}||argTypes:{apiInfo.ArgumentTypesHash}|";

        // Nothing in this key depends on the source item or on argument values; the final key is
        // whatever ProcessDataLoaderKey makes of the field-and-types part.
        string loaderKey = resolverArgs.ProcessDataLoaderKey(argTypesKey);
        return (loaderKey, configName);
    }

    private static (string, string) GetLoaderKeyAndConfigName(MethodApiInfo apiInfo,
            IEnumerable<MethodArgument> arguments)
    {
        string loaderBaseKey = apiInfo.FieldName;
        var configName = apiInfo.LoaderConfigName;
        // The hash of each value in parameter order; a null value counts as "null".
        var argHash = string.Join(",", arguments.Select(arg => arg.Value?.GetHashCode().ToString() ?? "null"));

        // For field "books" with argument types hash H and values 5 and null, the key is
        // "books||argTypes:H|argHash:5,null". Equal values in the same order give equal keys, so
        // such calls map to one loader key.
        return ($"{loaderBaseKey}||argTypes:{apiInfo.ArgumentTypesHash}|argHash:{argHash}", configName);
    }

    /// <summary>
    /// Maps every declared parameter to a MethodArgument in declaration order, so the value list
    /// lines up with the method's parameters for reflection. The first matching rule wins: a
    /// supplied GraphQL argument, then the parameter named by ownerArgumentName, then a
    /// cancellation token, then base context data. Anything else gets null. The owner is the source
    /// item or, for batching, the collected keys. The fourth constructor flag is set only for the
    /// token and the base context, and the fifth only for GraphQL arguments.
    /// </summary>
    private static List<MethodArgument> GetMethodArguments(MethodApiInfo methodApiInfo,
        ResolverArgs resolverArgs, string? ownerArgumentName = null, object? owner = null)
    {
        var methodArgs = new List<MethodArgument>();

        var resolveContext = resolverArgs.ResolveContext;

        foreach (var apiParam in methodApiInfo.Parameters)
        {
            var fieldName = apiParam.GqlName;
            // Arguments may be null when the field has none; "?? false" treats that as not
            // supplied.
            if (resolveContext.Arguments?.ContainsKey(fieldName) ?? false)
            {
                methodArgs.Add(new MethodArgument(
                    apiParam.ParameterType,
                    fieldName,
                    resolveContext.GetArgument(apiParam.ParameterType, fieldName),
                    false,
                    true
                ));
            }
            else if (ownerArgumentName.HasValue() && fieldName == ownerArgumentName)
            {
                methodArgs.Add(new MethodArgument(
                    apiParam.ParameterType,
                    fieldName,
                    owner,
                    false,
                    false
                ));
            }
            else if (MethodArgument.IsCancellationToken(apiParam.ParameterInfo))
            {
                methodArgs.Add(new MethodArgument(
                    apiParam.ParameterType,
                    fieldName,
                    resolveContext.CancellationToken,
                    true,
                    false
                ));
            }
            else if (MethodArgument.IsBaseContextData(apiParam.ParameterInfo))
            {
                methodArgs.Add(new MethodArgument(
                        apiParam.ParameterType,
                        fieldName,
                        resolverArgs.BaseContext,
                        true,
                        false
                        ));
            }
            else
            {
                methodArgs.Add(new MethodArgument(
                        apiParam.ParameterType,
                        fieldName,
                        null,
                        false,
                        false));
            }
        }

        return methodArgs;
    }

    /// <summary>
    /// Resolves a single object. The method is invoked inside the delegate registered with
    /// DLContext under loaderKey, and LoadAsync returns the loader's result for GraphQL.NET to
    /// complete.
    /// </summary>
    private static IDataLoaderResult<TEntity?> ResolveObjectAsync<TEntity>(ResolverArgs resolverArgs,
        MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        var apiMethod = apiInfo.Method;

        var methodOwnerType = apiMethod.DeclaringType!;

        var resolveContext = resolverArgs.ResolveContext;
        var serviceProvider = resolverArgs.ServiceProvider;

        object methodOwner = serviceProvider.GetRequiredService(methodOwnerType);

        var ownerData = ownerArgumentName.HasValue() ? resolveContext.Source : null;
        // The database context is set before the arguments are built, so the value passed for a
        // base-context parameter already carries it.
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);
        var methodArgs = GetMethodArguments(apiInfo, resolverArgs, ownerArgumentName, ownerData);
        var methodArgsValues = methodArgs.Select(a => a.Value).ToArray();
        var (loaderKey, configName) = GetLoaderKeyAndConfigName(apiInfo, methodArgs, resolverArgs);

        IDataLoader<TEntity?> loader;
        if (typeof(Task<TEntity>).IsAssignableFrom(apiMethod.ReturnType))
        {
            // Need to invoke this method now and pass its returned Task to the loader.
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                () =>
                {
                    // The middleware context is saved right after the call, before the returned
                    // task is awaited.
                    var sourceTask = (Task<TEntity>)InvokeWrapped(apiMethod, methodOwner, methodArgsValues);
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    return sourceTask;
                }, configName);
        }
        else
        {
            // Need to invoke this method inside our loader, because it just returns a value without a Task.
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                () =>
                {
                    // The method runs synchronously when the delegate is called, and
                    // Task.FromResult wraps its value. The cast throws if the method returns null
                    // and TEntity is a non-nullable value type.
                    var syncTask = Task.FromResult((TEntity)InvokeWrapped(apiMethod, methodOwner, methodArgsValues)!);
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    return syncTask;
                }, configName);
        }
        return loader.LoadAsync();
    }

    /// <summary>
    /// Resolves an ordered list. The method returns an IQueryable, directly or in a Task. A
    /// primary-key ordering is added, and the query is materialized by ToListAsync with a
    /// QueryContext over the base context.
    /// </summary>
    private static IDataLoaderResult<IEnumerable<TEntity>?> ResolveListAsync<TEntity>(ResolverArgs resolverArgs,
        MethodApiInfo apiInfo, Type orderItemType, string? ownerArgumentName = null)
    {
        var apiMethod =  apiInfo.Method;

        var methodOwnerType = apiMethod.DeclaringType!;

        var resolveContext = resolverArgs.ResolveContext;
        var serviceProvider = resolverArgs.ServiceProvider;

        object methodOwner = serviceProvider.GetRequiredService(methodOwnerType);

        var ownerData = ownerArgumentName.HasValue() ? resolveContext.Source : null;
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);
        var methodArgs = GetMethodArguments(apiInfo, resolverArgs, ownerArgumentName, ownerData);

        // The container is built for orderItemType with null as its third argument. AddPKIfNeeded
        // sets up the primary-key ordering that AddOrderBy later applies inside the loader
        // delegate.
        var orderByPKContainer = new OrderItemsContainer(orderItemType, resolverArgs.ServiceProvider, null);
        orderByPKContainer.AddPKIfNeeded();

        var methodArgsValues = methodArgs.Select(a => a.Value).ToArray();
        var (loaderKey, configName) = GetLoaderKeyAndConfigName(apiInfo, methodArgs, resolverArgs);

        IDataLoader<IEnumerable<TEntity>?> loader;
        if (typeof(Task<IQueryable<TEntity>>).IsAssignableFrom(apiMethod.ReturnType))
        {
            // For a Task-returning method the whole chain runs inside Task.Run: await the query,
            // save the middleware context, add the ordering, then materialize. AsEnumerableTask
            // adapts the task to the loader's IEnumerable result type.
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                () => Task.Run(async () =>
                {
                    var data = await (Task<IQueryable<TEntity>>)InvokeWrapped(apiMethod, methodOwner, methodArgsValues)!;
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    data = orderByPKContainer.AddOrderBy(data, false, true);
                    return await data.ToListAsync(serviceProvider, new QueryContext<TEntity>(resolverArgs.BaseContext));
                }).AsEnumerableTask(), configName);
        }
        else
        {
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                () =>
                {
                    // The synchronous method is called when the delegate runs; only ToListAsync is
                    // asynchronous on this path.
                    var data = (IQueryable<TEntity>?)InvokeWrapped(apiMethod, methodOwner, methodArgsValues);
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    data = orderByPKContainer.AddOrderBy(data!, false, true);
                    return data.ToListAsync(serviceProvider, new QueryContext<TEntity>(resolverArgs.BaseContext)).AsEnumerableTask();
                }, configName);
        }

        return loader.LoadAsync();
    }

    /// <summary>
    /// Resolves a list that is returned as the method gives it: no ordering is added and nothing is
    /// materialized here.
    /// </summary>
    private static IDataLoaderResult<IEnumerable<TEntity>?> ResolveSimpleListAsync<TEntity>(ResolverArgs resolverArgs,
        MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        var apiMethod = apiInfo.Method;

        var methodOwnerType = apiMethod.DeclaringType!;

        var resolveContext = resolverArgs.ResolveContext;
        var serviceProvider = resolverArgs.ServiceProvider;

        object methodOwner = serviceProvider.GetRequiredService(methodOwnerType);

        var ownerData = ownerArgumentName.HasValue() ? resolveContext.Source : null;
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);
        var methodArgs = GetMethodArguments(apiInfo, resolverArgs, ownerArgumentName, ownerData);

        var methodArgsValues = methodArgs.Select(a => a.Value).ToArray();
        var (loaderKey, configName) = GetLoaderKeyAndConfigName(apiInfo, methodArgs, resolverArgs);

        IDataLoader<IEnumerable<TEntity>?> loader;
        // Any Task, generic or not, takes this path. AsObjectTask yields the task's result as
        // object, which is then cast to IEnumerable<TEntity>?.
        if (typeof(Task).IsAssignableFrom(apiMethod.ReturnType))
        {
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                async () =>
                {
                    var data = (IEnumerable<TEntity>?)await ((Task)InvokeWrapped(apiMethod, methodOwner, methodArgsValues)!).AsObjectTask();
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    return data;
                }, configName);
        }
        else
        {
            // A synchronous method is run through Task.Run, so the loader still receives a task.
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                () => Task.Run(() =>
                {
                    var data = (IEnumerable<TEntity>?)InvokeWrapped(apiMethod, methodOwner, methodArgsValues);
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    return data;
                }), configName);
        }

        return loader.LoadAsync();
    }


    /// <summary>
    /// Resolves a paged connection. The method supplies an IQueryable, directly or in a Task.
    /// QueryManager.GetConnectionAsync pages it with the connection context and the same database
    /// context that is set on BaseContext.
    /// </summary>
    private static IDataLoaderResult<PlatformConnection<TEntity?>> ResolveConnectionAsync<TEntity>(
        MethodApiInfo apiInfo, BaseResolveConnectionContext connectionContext, string? ownerArgumentName = null)
        where TEntity : class, IKeyedEntity
    {
        var apiMethod = apiInfo.Method;

        var methodOwnerType = apiMethod.DeclaringType!;

        var resolverArgs = connectionContext.ResolverArgs;
        var resolveContext = resolverArgs.ResolveContext;
        var serviceProvider = resolverArgs.ServiceProvider;

        object methodOwner = serviceProvider.GetRequiredService(methodOwnerType);

        var ownerData = ownerArgumentName.HasValue() ? resolveContext.Source : null;
        IDbContext dbContext = resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);
        var methodArgs = GetMethodArguments(apiInfo, resolverArgs, ownerArgumentName, ownerData);
        var methodArgsValues = methodArgs.Select(a => a.Value).ToArray();
        var (loaderKey, configName) = GetLoaderKeyAndConfigName(apiInfo, methodArgs, resolverArgs);

        // The connection context's own key is appended, so calls with equal method arguments but
        // different GetUniqueLoaderKey results do not share a loader.
        loaderKey = $"{loaderKey}|{connectionContext.GetUniqueLoaderKey()}";

        IDataLoader<PlatformConnection<TEntity>> loader;
        if (typeof(Task<IQueryable<TEntity>>).IsAssignableFrom(apiMethod.ReturnType))
        {
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                () =>
                {
                    var dataTask = (Task<IQueryable<TEntity>>?)InvokeWrapped(apiMethod, methodOwner, methodArgsValues);
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    // The task is passed on unawaited, together with the database context, for
                    // GetConnectionAsync to consume.
                    return QueryManager.GetConnectionAsync(dataTask!, connectionContext, dbContext);
                }, configName);
        }
        else
        {
            loader = resolverArgs.DLContext.GetOrAddLoader(loaderKey,
                () =>
                {
                    var data = (IQueryable<TEntity>?)InvokeWrapped(apiMethod, methodOwner, methodArgsValues);
                    SaveMiddlewareContextIfNeed(resolveContext, methodArgsValues);
                    return QueryManager.GetConnectionAsync(data, connectionContext, dbContext);
                }, configName);
        }

        return loader.LoadAsync();
    }

    /// <summary>
    /// Batches a field across source items. Each source item is itself the key and is queued with
    /// LoadAsync(entityPK). The batch delegate receives the queued keys together. The method must
    /// return a Task whose result casts to IDictionary&lt;TKey, TEntity&gt;.
    /// </summary>
    private static IDataLoaderResult<TEntity?> ResolveBatching<TKey, TEntity>(ResolverArgs resolverArgs,
        MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        var batchingArgs = GetBatchingArgs<TKey, TEntity>(resolverArgs, apiInfo, ownerArgumentName);

        var loaderKey = batchingArgs.LoaderKey;
        var entityPK = batchingArgs.EntityPK;
        var methodOwner = batchingArgs.MethodOwner;

        return resolverArgs.DLContext.GetOrAddBatchLoader<TKey, TEntity>(loaderKey,
            async (pks, cancellationToken) =>
            {
                // The collected keys, not a single source item, go into the parameter named by
                // ownerArgumentName. GraphQL arguments and the cancellation token come from the
                // resolverArgs this delegate captured.
                var args = GetMethodArguments(apiInfo, resolverArgs, ownerArgumentName, pks);

                var argValues = args.Select(a => a.Value).ToArray();
                var dataTask = ((Task)InvokeWrapped(apiInfo.Method, methodOwner, argValues)!).AsObjectTask();
                SaveMiddlewareContextIfNeed(resolverArgs.ResolveContext, argValues);
                return (IDictionary<TKey, TEntity>)await dataTask;
            }).LoadAsync(entityPK);
    }

    /// <summary>
    /// Like ResolveBatching, but each key maps to many entities. The method must return
    /// Task&lt;ILookup&lt;TKey, TEntity&gt;&gt;, and each queued key gets its group.
    /// </summary>
    private static IDataLoaderResult<IEnumerable<TEntity>?> ResolveBatchingCollection<TKey, TEntity>(
        ResolverArgs resolverArgs,
        MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        var batchingArgs = GetBatchingArgs<TKey, TEntity>(resolverArgs, apiInfo, ownerArgumentName);

        var loaderKey = batchingArgs.LoaderKey;
        var entityPK = batchingArgs.EntityPK;
        var methodOwner = batchingArgs.MethodOwner;

        return resolverArgs.DLContext.GetOrAddCollectionBatchLoader<TKey, TEntity>(loaderKey,
            (pks, cancellationToken) =>
            {
                var args = GetMethodArguments(apiInfo, resolverArgs, ownerArgumentName, pks);

                var argValues = args.Select(a => a.Value).ToArray();
                var dataTask = (Task<ILookup<TKey, TEntity>>)InvokeWrapped(apiInfo.Method, methodOwner, argValues);
                SaveMiddlewareContextIfNeed(resolverArgs.ResolveContext, argValues);
                return dataTask;
            }).LoadAsync(entityPK);
    }

    /// <summary>
    /// Collects what both batching resolvers need. The resolve context's Source is cast directly to
    /// TKey, so the parent value must itself be a TKey. The loader key comes from the overload
    /// without argument values, and the config name is discarded.
    /// </summary>
    private static (string LoaderKey, TKey EntityPK, object MethodOwner) GetBatchingArgs<TKey, TEntity>(
        ResolverArgs resolverArgs, MethodApiInfo apiInfo, string? ownerArgumentName)
    {
        var methodOwnerType = apiInfo.Method.DeclaringType!;

        var resolveContext = resolverArgs.ResolveContext;
        var serviceProvider = resolverArgs.ServiceProvider;

        object methodOwner = serviceProvider.GetRequiredService(methodOwnerType);

        var entityPK = (TKey)resolveContext.Source!;
        resolverArgs.BaseContext.Db = GetDbContext(apiInfo, serviceProvider);
        var (loaderKey, _) = GetLoaderKeyAndConfigName(apiInfo, resolverArgs);

        return (loaderKey, entityPK, methodOwner);
    }

    /// <summary>
    /// Hands the first IMiddlewareContext among the argument values to the resolve context's
    /// SaveMiddlewareContextIfNeed; with none, nothing happens. Each Resolve method calls this
    /// after invoking the service method.
    /// </summary>
    private static void SaveMiddlewareContextIfNeed(IResolveFieldContext resolveContext, IEnumerable<object?> methodArgs)
    {
        var middleware = methodArgs.OfType<IMiddlewareContext>().FirstOrDefault();
        if (middleware != null)
        {
            resolveContext.SaveMiddlewareContextIfNeed(middleware);
        }
    }

    #region GraphQL Field Resolvers

    /// <summary>
    /// Each Create method wraps its Resolve method in a FuncFieldResolver. That resolver builds a
    /// fresh ResolverArgs for every resolution and returns the IDataLoaderResult as an object,
    /// which GraphQL.NET completes once the loaders are dispatched.
    /// </summary>
    public static IFieldResolver CreateResolverToReturnObject<TEntity>(MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        return new FuncFieldResolver<object?>(resolveContext =>
        {
            return ResolveObjectAsync<TEntity>(new ResolverArgs(resolveContext), apiInfo, ownerArgumentName);
        });
    }

    public static IFieldResolver CreateConnectionResolver<TEntity>(MethodApiInfo apiInfo, ResolveConnectionContextArgs connectionArgs,
        ConnectionTypeEnum connectionType, string? ownerArgumentName = null)
        where TEntity : class, IKeyedEntity
    {
        return new FuncFieldResolver<object?>(resolveContext =>
        {
            var resolverArgs = new ResolverArgs(resolveContext);
            // Every value other than Offset, not only a cursor value, gets the cursored context.
            BaseResolveConnectionContext context = connectionType == ConnectionTypeEnum.Offset
                                                    ? new PagedResolveConnectionContext(resolverArgs, connectionArgs)
                                                    : new CursoredResolveConnectionContext(resolverArgs, connectionArgs);
            return ResolveConnectionAsync<TEntity>(apiInfo, context, ownerArgumentName);
        });

    }

    /// <summary>
    /// orderItemType is passed through to ResolveListAsync, where it sets the type for the
    /// primary-key ordering.
    /// </summary>
    public static IFieldResolver CreateResolverToReturnList<TEntity>(MethodApiInfo apiInfo, Type orderItemType, string? ownerArgumentName = null)
    {
        return new FuncFieldResolver<object?>(resolveContext =>
        {
            return ResolveListAsync<TEntity>(new ResolverArgs(resolveContext), apiInfo, orderItemType, ownerArgumentName);
        });
    }
    public static IFieldResolver CreateResolverToReturnSimpleList<TEntity>(MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        return new FuncFieldResolver<object?>(resolveContext =>
        {
            return ResolveSimpleListAsync<TEntity>(new ResolverArgs(resolveContext), apiInfo, ownerArgumentName);
        });
    }

    /// <summary>
    /// TKey must match the type of the parent source value, because ResolveBatching casts that
    /// value to the key.
    /// </summary>
    public static IFieldResolver CreateResolverToReturnBatching<TKey, TEntity>(MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        return new FuncFieldResolver<object?>(resolveContext =>
        {
            return ResolveBatching<TKey, TEntity>(new ResolverArgs(resolveContext), apiInfo, ownerArgumentName);
        });
    }

    public static IFieldResolver CreateResolverToReturnBatchingCollection<TKey, TEntity>(MethodApiInfo apiInfo, string? ownerArgumentName = null)
    {
        return new FuncFieldResolver<object?>(resolveContext =>
        {
            return ResolveBatchingCollection<TKey, TEntity>(new ResolverArgs(resolveContext), apiInfo, ownerArgumentName);
        });
    }

    #endregion
}
