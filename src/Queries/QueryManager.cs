using System.Linq.Expressions;

using Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;
using Briraria.Platform.Storage;

namespace Briraria.Platform.GraphQL.Services.Queries;

#pragma warning disable IDE0090 // Use 'new(...)'
/// -------------------------------------------------------------------------------------------------
/// <summary>   Manager for handling Queries. </summary>
/// -------------------------------------------------------------------------------------------------
public static class QueryManager {

   /// -------------------------------------------------------------------------------------------------
   /// <summary>   Gets a platform connection. </summary>
   /// <param name="entityQueryTask">      The entity query task; this can be augmented by the developer.
   /// </param>
   /// <param name="context">              The context. </param>
   /// <param name="db">                   The database. </param>
   /// <returns>   The connection asynchronous. </returns>
   public static async Task<PlatformConnection<TEntity>> GetConnectionAsync<TEntity>( Task<IQueryable<TEntity>> entityQueryTask ,
                                                                                      BaseResolveConnectionContext context ,
                                                                                      IDbContext db )
      where TEntity : class, IKeyedEntity {
      // The query task is awaited first so a query still being built in the background can be
      // finished before the plain overload runs; a faulted task surfaces its exception here and no
      // connection is produced.
      return await GetConnectionAsync( await entityQueryTask, context, db );
   }

   /// -------------------------------------------------------------------------------------------------
   /// <summary>   Gets a platform connection. </summary>
   /// <param name="entityQuery">          The entity query; this can be augmented by the developer. </param>
   /// <param name="context">              The context. </param>
   /// <param name="db">                   The database. </param>
   /// <returns>   The connection asynchronous. </returns>
   public static async Task<PlatformConnection<TEntity>> GetConnectionAsync<TEntity>( IQueryable<TEntity> entityQuery ,
                                                                                      BaseResolveConnectionContext context ,
                                                                                      IDbContext db )
      where TEntity : class, IKeyedEntity {

      // The context must carry the database before the strategy is created, so the strategy and
      // its paging calls can reach it; moving this below the next line would leave them without
      // it.
      context.BaseContext.Db = db;

      // A new strategy is made for each call and typed to the entity, so the paging path is picked
      // per request.
      ConnectionQueryStrategy<TEntity> connectionQueryStrategy = context.CreateQueryStrategy<TEntity>();

      // Full-text paging is chosen only when the strategy reports full text for this request;
      // otherwise ordinary paging applies to the same query.
      if ( connectionQueryStrategy.HasFullText ) {
         return await connectionQueryStrategy.GetFtConnectionAsync( entityQuery );
      }

      return await connectionQueryStrategy.GetPlatformConnectionAsync( entityQuery );
   }
}
#pragma warning restore IDE0090
