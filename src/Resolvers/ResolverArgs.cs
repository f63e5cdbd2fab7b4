using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using Briraria.Platform.GraphQL.Services.DataLoaders;
using Briraria.Platform.Storage.Middleware;
using System.Diagnostics.CodeAnalysis;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware.UserDataTypes;
using GraphQL;
using GraphQL.Execution;

namespace Briraria.Platform.GraphQL.Services.Resolvers;

/// <summary>
/// Аргумент контекста разрешения сущности.
/// </summary>
public class ResolverArgs
{
    public IResolveFieldContext ResolveContext { get; private set; }

    public IServiceProvider ServiceProvider { get; private set; }

    public IPlatformDataLoaderContextAccessor DLContextAccessor { get; private set; }

    public PlatformDataLoaderContext DLContext => DLContextAccessor.Context;
    public MiddlewareContextBase BaseContext { get; private set; }
    public IDbContext? Db
    {
        get => BaseContext?.Db;
        // Setting assumes BaseContext exists; the constructor always assigns it.
        set => BaseContext.Db = value;
    }

    public ResolverArgs(IResolveFieldContext resolveContext, IDbContext? db = null)
    {
        ResolveContext = resolveContext;
        // The request user context must carry the service provider under "ServiceProvider".
        // Without it the next line fails on a null provider.
        ServiceProvider = resolveContext.UserContext["ServiceProvider"] as IServiceProvider;
        DLContextAccessor = ServiceProvider.GetRequiredService<IPlatformDataLoaderContextAccessor>();

        // The memory cache is optional; GetService returns null when none is registered.
        var memoryCache = ServiceProvider.GetService<IMemoryCache>();

        BaseContext = resolveContext
            .GetBaseContextData(memoryCache);

        // The supplied database context overrides any context already held by the base context,
        // including with null when none is passed.
        BaseContext.Db = db;
        BaseContext.SetResolveFieldContext(resolveContext);
    }

    public void SetDb<TDataContext>() 
        where TDataContext : IDbContext
    {
        Db = ServiceProvider.GetRequiredService<TDataContext>();
    }

    public T GetRequiredService<T>()
    {
        return ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>
    /// Добавляет хэш аргументов к  ключу загрузчика данных и к конфигурации.
    /// </summary>
    /// <remarks>
    /// Испльзуется, чтобы избежать повторения идентификаторов в загрузчиках, получающих список данных с фильтрами. Так как LinkedEntitiesResolvers разрешают сущности по их идентификаторам и получают только 1 сущность, то их идентификаторы и связанные с ними коллекции загрузчиков не содержат дубликатов в принципе. В отличии от этого, коллекции сущностей с фильтрами могут содержащать дубликаты, так как на первом уровне GraphQL они должны быть отфильтрованы, а на втором, когда надо "join"ить один запрос с более дочерним, почувам на втором уровне чтобы уменьшить количество обращений к базе включаются и лишние сущности. Таким образом, хэши для загрузчиков коллекций с параметрами нужно, чтобы разбить 1 загрузчик на разные в зависимости от хэша аргументов.
    /// </remarks>
    public (string key, string configName) ProcessDataLoaderKey(string dataLoaderKey, string dataLoaderConfigName)
    {
        // Keys are split by argument hash only when the field has custom arguments. Loaders for
        // the same key with different filters then never share or mix results.
        if (BaseContext!.GetHasCustomArguments())
        {
            var key = ProcessDataLoaderKey(dataLoaderKey);
            return (key, dataLoaderConfigName);
        }
        else
        {
            return (dataLoaderKey, dataLoaderConfigName);
        }
    }

    /// <summary>
    /// Добавляет хэш аргументов к  ключу загрузчика данных.
    /// </summary>
    /// <remarks>
    /// Испльзуется, чтобы избежать повторения идентификаторов в загрузчиках, получающих список данных с фильтрами. Так как LinkedEntitiesResolvers разрешают сущности по их идентификаторам и получают только 1 сущность, то их идентификаторы и связанные с ними коллекции загрузчиков не содержат дубликатов в принципе. В отличии от этого, коллекции сущностей с фильтрами могут содержащать дубликаты, так как на первом уровне GraphQL они должны быть отфильтрованы, а на втором, когда надо "join"ить один запрос с более дочерним, почувам на втором уровне чтобы уменьшить количество обращений к базе включаются и лишние сущности. Таким образом, хэши для загрузчиков коллекций с параметрами нужно, чтобы разбить 1 загрузчик на разные в зависимости от хэша аргументов.
    /// </remarks>
    public string ProcessDataLoaderKey(string dataLoaderKey)
    {
        // For example, a key "orders" becomes "orders|valuesHash: " followed by the hash of the
        // current field arguments.
        return $"{dataLoaderKey}|valuesHash: {ResolveContext.GetArgumentsHash()}";
    }

    /// <summary>
    /// Добавить информацию о вызове.
    /// </summary>
    public void AddCallInfo()
    {
        // Records the source's runtime type for call statistics. A null source records a null
        // type.
        BaseContext.SetCallInfo(new CallInfo(ResolveContext.Source?.GetType()));
    }
}
