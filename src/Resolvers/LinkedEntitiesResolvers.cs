using GraphQL.Resolvers;
using Briraria.Platform.GraphQL.Services.Queries;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using GraphQL.DataLoader;
using System.Linq.Expressions;
using Briraria.Platform.GraphQL.Services.DataLoaders;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;

namespace Briraria.Platform.GraphQL.Services.Resolvers;

/// <summary>
/// Вспомогательный класс для разрешения сущности, связанной с родительской сущностью.
/// </summary>
public abstract class LinkedEntitiesResolvers
{
    /// <summary>
    /// Разрешает связанные сущности.
    /// </summary>
    /// <typeparam name="TQuery">Тип класса запроса к данным.</typeparam>
    /// <typeparam name="TCurrent">Тип сущности, связанной с родительской.</typeparam>
    /// <typeparam name="TCurrentPk">Тип ключа сущности, связанной с родительской.</typeparam>
    /// <typeparam name="TLinked">Тип сущности, связь с которой требуется разрешить.</typeparam>
    /// <param name="resolverArgs">Аргумент логики разрешения.</param>
    /// <param name="loaderKeyAndConfigName">Уникальный ключ загрузчика данных. Этот ключ используется как уникальный идентификатор загрузчика данных и как уникальное имя их конфигурации в сервисе сбора статистики.</param>
    /// <param name="getLinkedAsync">Метод получения связанных сущностей из базы данных. Получает: объект класса запросов к данным; коллекцию идентификаторов сущностей, связанных с родительской сущностью; и корневой контекст операции. Возвращает: коллекцию сущностей, связанных с родительской.</param>
    /// <param name="createPk">Метод, создающий ключ сущности, связанной с родительской.</param>
    /// <param name="conditionForCreatingPk">Условие создания ключа сущности, связанной с родительской по связи, которую необходимо разрешить.</param>
    /// <param name="linkedPropertyExpression">Выражение, определяющее путь к свойству "TLinked" в объекте класса TCurrent.</param>
    /// <returns>Загрузчик данных для разрешения связанной сущностей. Сущность загружается через пакетный загрузчик динамически, непосредственно перед выполнением мутации.</returns>
    protected static IDataLoaderResult<IEnumerable<TLinked>> ResolveLinkedItems<TQuery, TCurrent, TCurrentPk, TLinked>(
        ResolverArgs resolverArgs,
        string loaderKeyAndConfigName,
        Func<TQuery, IEnumerable<TCurrentPk>, MiddlewareContextBase, Task<ILookup<TCurrentPk, TLinked>>> getLinkedAsync,
        Func<TCurrent, TCurrentPk> createPk,
        Func<TCurrent, bool> conditionForCreatingPk,
        Expression<Func<TCurrent, IEnumerable<TLinked>>> linkedPropertyExpression,
        Func<TCurrent, IEnumerable<TLinked>> getLinkedProperty)
        where TQuery : BaseQuery
        where TCurrent : class
        where TLinked : class
    {
        var provider = resolverArgs.ServiceProvider;

        var query = provider.GetRequiredService<TQuery>();
        var parentObject = (TCurrent)resolverArgs.ResolveContext.Source;
        // Entry attaches nothing here, but a detached object still gets a tracking entry whose
        // collections can be read.
        var entityEntry = query.DbContext.Entry(parentObject);
        var entityState = entityEntry?.State;

        // Preloaded navigation values are reused only for unchanged or detached parents. Added or
        // modified parents always go through the loader, so pending changes do not hide stored
        // links.
        if (entityState != null
            && (entityState.Value is EntityState.Unchanged or EntityState.Detached))
        {
            if (linkedPropertyExpression is not null)
            {
                var collectionEntry = entityEntry.Collection(linkedPropertyExpression);
                // An empty or null (not initialised) collection is treated as not loaded and falls
                // through, so a truly empty relation still costs a loader call.
                if (collectionEntry.CurrentValue?.Any() ?? false)
                {
                    return new DataLoaderResult<IEnumerable<TLinked>>(collectionEntry.CurrentValue);
                }
            }

            var linkedProperty = getLinkedProperty != null 
                ? getLinkedProperty(parentObject)
                : null;
            if (linkedProperty is not null)
            {
                var result = linkedProperty.ToList();
                if (result.Any())
                {
                    return new DataLoaderResult<IEnumerable<TLinked>>(result);
                }
            }
        }

        // When the condition rejects the parent, the result is an empty collection rather than
        // null, and no database access is made.
        if (conditionForCreatingPk is not null && !conditionForCreatingPk(parentObject))
            return new DataLoaderResult<IEnumerable<TLinked>>(Array.Empty<TLinked>());

        resolverArgs.AddCallInfo();
        // The operation context is pointed at this query's database context before the batch runs,
        // because the loader callback receives that context.
        resolverArgs.BaseContext.Db = query.DbContext;

        // The loader is shared across all parents under the same key, so keys from sibling fields
        // are combined into one database call. The key doubles as the statistics configuration
        // name.
        return resolverArgs.DLContext.GetOrAddCollectionBatchLoader<TCurrentPk, TLinked>(loaderKeyAndConfigName,
            (pks, _) =>
                getLinkedAsync(query, pks, resolverArgs.BaseContext),
            configName: loaderKeyAndConfigName)
            .LoadAsync(createPk(parentObject));
    }

    /// <summary>
    /// Разрешает связанную сущность - ту, которая соответствует ключу сущности, связанной с родительской.
    /// </summary>
    /// <typeparam name="TQuery">Тип класса запроса к данным.</typeparam>
    /// <typeparam name="TOwner">Тип сущности, связанной с родительской.</typeparam>
    /// <typeparam name="TLinkedPk">Тип ключа сущности, связанной с родительской.</typeparam>
    /// <typeparam name="TLinked">Тип сущности, связь с которой требуется разрешить.</typeparam>
    /// <param name="resolverArgs">Аргумент логики разрешения.</param>
    /// <param name="loaderKeyAndConfigName">Уникальный ключ загрузчика данных. Этот ключ используется как уникальный идентификатор загрузчика данных и как уникальное имя их конфигурации в сервисе сбора статистики.</param>
    /// <param name="getLinkedAsync">Метод получения связанных сущностей из базы данных. Получает: объект класса запросов к данным; коллекцию идентификаторов сущностей, связанных с родительской сущностью; и корневой контекст операции. Возвращает: коллекцию сущностей, связанных с родительской.</param>
    /// <param name="getLinkedPk">Метод, которых получает ключ сущности, на которую необходимо разрешить связь.</param>
    /// <param name="conditionHasValue">Условие создания и разрешения ключей сущности, связанной со связанной по связи. Если связанная сущность является null или ее свойство, связанное с linkedPropertyExpression - null, то связь необходимости разрешать тоже нет.</param>
    /// <param name="createLinkedPkByOwner">Метод, которых получает ключ сущности, на которую необходимо разрешить связь. Получает родительскую сущность. Если родительская сущность, или свойство родительской сущности, связанное с linkedPropertyExpression - is null, то необходимости разрешать связь не возникает.</param>
    /// <param name="linkedPropertyExpression">Выражение, определяющее путь к свойству "TLinked" в объекте класса TOwner.</param>
    protected static IDataLoaderResult<TLinked> ResolveLinkedItem<TQuery, TOwner, TLinkedPk, TLinked>(
        ResolverArgs resolverArgs,
        string loaderKeyAndConfigName,
        Func<TQuery, IEnumerable<TLinkedPk>, MiddlewareContextBase, Task<IEnumerable<TLinked>>> getLinkedAsync,
        Func<TLinked, TLinkedPk> getLinkedPk,
        Func<TOwner, bool> conditionHasValue,
        Func<TOwner, TLinkedPk> createLinkedPkByOwner,
        Expression<Func<TOwner, TLinked>> linkedPropertyExpression,
        Func<TOwner, TLinked> getLinkedProperty)
        where TQuery : BaseQuery
        where TOwner : class, IKeyedEntity
        where TLinked : class
    {
        var provider = resolverArgs.ServiceProvider;

        var query = provider.GetRequiredService<TQuery>();
        var parentObject = (TOwner)resolverArgs.ResolveContext.Source;

        // The tracked reference is consulted only when the parent's runtime type is a mapped
        // entity with a primary key. Otherwise Entry would not apply to it.
        if (linkedPropertyExpression is not null)
        {
            var entityType = query.DbContext.Model?.FindRuntimeEntityType(parentObject.GetType());
            var primaryKey = entityType?.FindPrimaryKey();

            if (primaryKey is not null)
            {
                var entityEntry = query.DbContext.Entry(parentObject);
                var entityState = entityEntry?.State;

                if (entityState != null
                    && (entityState.Value is EntityState.Unchanged or EntityState.Detached))
                {
                    var referenceEntry = entityEntry.Reference(linkedPropertyExpression);
                    if (referenceEntry.CurrentValue != null)
                    {
                        return new DataLoaderResult<TLinked>(referenceEntry.CurrentValue);
                    }
                }
            }
        }

        // Unlike the collection variant, the getter is used whatever the entity state, including
        // for added or modified parents.
        var linked = getLinkedProperty != null
            ? getLinkedProperty(parentObject)
            : null;
        if (linked is not null)
        {
            return new DataLoaderResult<TLinked>(linked);
        }

        // A rejected condition yields null, meaning the field resolves to null without a loader
        // call.
        if (conditionHasValue is not null && !conditionHasValue(parentObject))
            return null;

        resolverArgs.AddCallInfo();
        resolverArgs.BaseContext.Db = query.DbContext;

        // getLinkedPk matches loaded records back to requested keys. A key with no matching record
        // resolves to the loader's default value.
        return resolverArgs.DLContext.GetOrAddBatchLoader(loaderKeyAndConfigName,
            (pks, _) =>
                getLinkedAsync(query, pks, resolverArgs.BaseContext),
            getLinkedPk,
            configName: loaderKeyAndConfigName)
           .LoadAsync(createLinkedPkByOwner(parentObject));
    }

    /// <summary>
    /// Разрешает связанную сущность - ту, которая соответствует ключу сущности, связанной с родительской.
    /// </summary>
    /// <typeparam name="TQuery">Тип класса запроса к данным.</typeparam>
    /// <typeparam name="TOwner">Тип сущности, связанной с родительской.</typeparam>
    /// <typeparam name="TOwnerPk">Тип ключа сущности, связанной с родительской.</typeparam>
    /// <typeparam name="TLinked">Тип сущности, связь с которой требуется разрешить.</typeparam>
    /// <param name="resolverArgs">Аргумент логики разрешения.</param>
    /// <param name="loaderKeyAndConfigName">Уникальный ключ загрузчика данных. Этот ключ используется как уникальный идентификатор загрузчика данных и как уникальное имя их конфигурации в сервисе сбора статистики.</param>
    /// <param name="getLinkedAsync">Метод получения связанных сущностей из базы данных. Получает: объект класса запросов к данным; коллекцию идентификаторов сущностей, связанных с родительской сущностью; и корневой контекст операции. Возвращает: коллекцию сущностей, связанных с родительской.</param>
    /// <param name="conditionCreatePk">Условие создания ключей сущности, связанной с родительской по связи, которую необходимо разрешить. Если связанная сущность является null или ее свойство, связанное с linkedPropertyExpression - null, то связь необходимости разрешать тоже нет.</param>
    /// <param name="createPk">Метод, которых получает ключ сущности, на которую необходимо разрешить связь. Получает родительскую сущность. Если родительская сущность, или свойство родительской сущности, связанное с linkedPropertyExpression - is null, то необходимости разрешать связь не возникает.</param>
    /// <param name="getLinkedProperty">Метод получения значения связанной сущности. Если метод возвращает сущность отличную от null, то ключ из сущности не создается и дополнительный запрос в базу данных не выполняется.</param>
    protected static IDataLoaderResult<TLinked> ResolveLinkedItem<TQuery, TOwner, TOwnerPk, TLinked>(
        ResolverArgs resolverArgs,
        string loaderKeyAndConfigName,
        Func<TQuery, IEnumerable<TOwnerPk>, MiddlewareContextBase, Task<IDictionary<TOwnerPk, TLinked>>> getLinkedAsync,
        Func<TOwner, bool> conditionCreatePk,
        Func<TOwner, TOwnerPk> createPk,
        Func<TOwner, TLinked> getLinkedProperty)
        where TQuery : BaseQuery
        where TOwner : class, IKeyedEntity
        where TOwnerPk : IKeyRecord
        where TLinked : class
    {
        // This overload never consults the database context tracking. It trusts only the getter,
        // then the condition, then the batch.
        var parentObject = (TOwner)resolverArgs.ResolveContext.Source;
        var linkedProperty = getLinkedProperty != null
            ? getLinkedProperty(parentObject)
            : null;
        if (linkedProperty is not null)
        {
            return new DataLoaderResult<TLinked>(linkedProperty);
        }

        if (conditionCreatePk is not null && !conditionCreatePk(parentObject))
            return null;

        // The query service is fetched only after the cheap checks, so parents with a value in
        // hand or failing the condition never touch the container.
        var query = resolverArgs.ServiceProvider.GetRequiredService<TQuery>();

        resolverArgs.AddCallInfo();
        resolverArgs.BaseContext.Db = query.DbContext;

        // Here the callback returns a dictionary keyed by owner key, so no separate key selector
        // is passed.
        return resolverArgs.DLContext.GetOrAddBatchLoader<TOwnerPk, TLinked>(loaderKeyAndConfigName,
            (pks, _) =>
                getLinkedAsync(query, pks, resolverArgs.BaseContext),
            configName: loaderKeyAndConfigName)
            .LoadAsync(createPk(parentObject));
    }
}
