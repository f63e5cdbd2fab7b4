/*
 * Builds GraphQL connection pages for many parent keys in one batched call and returns a
 * dictionary from each key to its connection. Both overloads bind the given db to the resolve
 * context's shared middleware context, ask the context for its query strategy, and hand the
 * queryables and keys to that strategy. The context's connection kind and its primary-key argument
 * decide which strategy runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

namespace Briraria.Platform.GraphQL.Services.Queries
{
    public static class BatchingQueryManager
    {
        public static async Task<Dictionary<TKey, PlatformConnection<TEntity>>> GetConnectionAsync<TEntity, TKey>(
            IQueryable<TEntity> queryableBySelectMany,
            IQueryable<TEntity> queryableByExists,
            Expression<Func<TEntity, TKey>> getForeignKey,
            IEnumerable<TKey> foreignKeys,
            BaseResolveConnectionContext context,
            IDbContext db)
            where TEntity : class, IKeyedEntity
            where TKey : class, IKeyRecord
        {
            // Assigned before the strategy is made. BaseContext belongs to ResolverArgs, so this
            // db stays on the shared context after the call returns.
            context.BaseContext.Db = db;

            var qs = context.CreateQueryStrategy<TEntity>();

            var result = await qs.GetDictionaryPlatformConnectionAsync(queryableBySelectMany: queryableBySelectMany,
                queryableByExists: queryableByExists, getKey: getForeignKey, pks: foreignKeys);

            return result;
        }

        /// <summary>
        /// Variant keyed by the key records themselves, with the owner type passed through to the
        /// strategy instead of a foreign-key selector.
        /// </summary>
        public static async Task<Dictionary<TKeyRecord, PlatformConnection<TCollection>>> GetConnectionAsync<TKeyRecord, TOwner, TCollection>(
            IQueryable<TCollection> queryableBySelectMany,
            IEnumerable<TKeyRecord> entities,
            BaseResolveConnectionContext context,
            IDbContext db)
            where TKeyRecord : class, IKeyRecord
            where TOwner : class, IKeyedEntity
            where TCollection : class, IKeyedEntity
        {

            context.BaseContext.Db = db;

            var qs = context.CreateQueryStrategy<TCollection>();

            var result = await qs.GetDictionaryPlatformConnectionAsync<TKeyRecord, TOwner>(queryableBySelectMany: queryableBySelectMany, entities: entities);

            return result;
        }
    }
}
