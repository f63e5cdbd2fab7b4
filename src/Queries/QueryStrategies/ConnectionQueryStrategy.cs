/*
 * Builds paged GraphQL connection results: edges with cursors, page info, total count and an any
 * flag. It does this for one query, for batches of parent records, and for full-text searches. The
 * abstract base applies the request's filter and runs count and any queries on the filtered,
 * unsorted query. Subclasses supply sorting, paging, cursors and page info. On each path that
 * loads items, CalculateOffsetAsync runs on the filtered query before sorting and paging are
 * applied. When the filter holds full-text parts, the constructor adds a descending score item to
 * the request's shared ordering.
 */
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.Storage.Ordering;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Briraria.Platform.Storage.Filters.FilterItems;

namespace Briraria.Platform.GraphQL.Services.Queries.QueryStrategies
{
	public abstract class ConnectionQueryStrategy<TEntity> where TEntity : class, IKeyedEntity
	{
		/// <summary>
		/// Source of all request-derived state: requested fields, page size, ordering, filter,
		/// service provider and cancellation token.
		/// </summary>
		private readonly BaseResolveConnectionContext _context;
        /// <summary>
        /// Subclasses define ordering and page windowing; both are generic so they can be applied
        /// to whatever query shape the callers pass in.
        /// </summary>
        public abstract IQueryable<T> ApplySorting<T>(IQueryable<T> query) where T: class;
        public abstract IQueryable<T> ApplyPaging<T>(IQueryable<T> query) where T: class;
        /// <summary>
        /// The index is the record's zero-based position in the returned page, counted after any
        /// reversal by InvertSorting.
        /// </summary>
        protected abstract string GetCursor<T>(T entity, int index)  where T: class;
        protected abstract string GetCursor(FullTextResultHit resultHit, int index);
        protected abstract void SetPageInfo<T>(PlatformConnection<T> platformConnection) where T: class;

        /// <summary>
        /// Null when the request has no filter; ApplyFilter then leaves queries unchanged and
        /// HasFullText stays false.
        /// </summary>
        public QueryFilterItem? FilterItem { get; }
        public OrderItemsContainer? OrderBy => _context.OrderBy;
        public bool TotalCountRequested => _context.TotalCountRequested;
        public bool AnyRequested => _context.AnyRequested;
        /// <summary>
        /// Page info is built from the fetched records, so asking only for page info still forces
        /// the items query.
        /// </summary>
        public bool ItemsRequested => _context.ItemsOrEdgesRequested 
                                      || _context.PageInfoRequested;
		/// <summary>
		/// When a subclass returns true, fetched records are reversed before edges and cursors are
		/// built.
		/// </summary>
		public virtual bool InvertSorting => false;
		public IServiceProvider ServiceProvider => _context.ServiceProvider;
		public MiddlewareContextBase? BaseContext => _context.BaseContext;
        public bool HighlightsRequested
        {
	        get
	        {
		        return _context.HasFieldPath(
			        GqlFieldNames.ConnectionType_Edges,
			        GqlFieldNames.Edge_FullTextHit,
			        GqlFieldNames.FullTextHit_Highlights);
	        }
        }
        public CancellationToken CancellationToken => _context.CancellationToken;
        public bool? ShouldSearchAfter { get; protected set; }
        public object[]? SortValues { get; protected set; }
        public int PageSize => _context.PageSize;
        public bool HasFullText { get; }

        /// <summary>
        /// With no filter the constructor returns early, so no score ordering is added.
        /// </summary>
        protected ConnectionQueryStrategy(BaseResolveConnectionContext context)
		{
			_context = context;

			if (context.Filter == null)
				return;

            FilterItem = new QueryFilterItem(context.Filter, typeof(TEntity));
			HasFullText = FilterItem.TreeContainsFullText;
			if (HasFullText)
				AddFtScoreOrderItemIfNeeded();
		}

        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
		public async Task<PlatformConnection<TEntity>> GetPlatformConnectionAsync(IQueryable<TEntity> query)
		{
			var result = new PlatformConnection<TEntity>();
			
			query = ApplyFilter(query);
			if (TotalCountRequested)
				result.TotalCount = await GetTotalCountAsync(query);
			if (AnyRequested)
				result.Any = await GetAnyAsync(query);
			if (ItemsRequested)
			{
				// Runs on the filtered query before sorting and paging, so a subclass can derive
				// paging state from the full filtered set.
				await CalculateOffsetAsync(query);
                
				query = ApplySortingAndPaging(query);
				var records = await query
					.AsNoTracking()
					.ToListAsync(_context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));
				SetPlatformEdgesAndInfo(result, records);
			}
			return result;
		}

		/// <summary>
		/// Default does nothing; subclasses override it to compute offset state before ApplyPaging
		/// runs.
		/// </summary>
		public virtual Task CalculateOffsetAsync(IQueryable<TEntity> query)
		{
			return Task.CompletedTask;
		}

		private async Task<bool> GetAnyAsync(IQueryable<TEntity> query)
		{
			return await query
				.AsNoTracking()
				.AnyAsync(_context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));
		}

		private async Task<int> GetTotalCountAsync(IQueryable<TEntity> query)
		{
			return await query
				.AsNoTracking()
				.CountAsync(_context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));
		}

		/// <summary>
		/// Result keys come from pks, and each starts with empty Edges. Counts and any use
		/// queryableByExists, filtered only when needed. Rows come from queryableBySelectMany, with
		/// the filter, sorting and paging applied inside per-parent paging. The getKey expression
		/// maps each row back to its parent, in SQL for the groups and compiled for the in-memory
		/// lookup.
		/// </summary>
		public async Task<Dictionary<TKey, PlatformConnection<TEntity>>>
			GetDictionaryPlatformConnectionAsync<TKey>(
				IQueryable<TEntity> queryableBySelectMany,
				IQueryable<TEntity> queryableByExists,
				Expression<Func<TEntity, TKey>> getKey,
				IEnumerable<TKey> pks)
				where TKey : class, IKeyRecord
		{
			var result = pks.ToDictionary(key => key,
				_ => new PlatformConnection<TEntity>
				{
					Edges = new()
				});

			if (TotalCountRequested || AnyRequested)
				queryableByExists = ApplyFilter(queryableByExists);

			if (TotalCountRequested)
				await SetTotalCountGroupAsync(result, queryableByExists, getKey);

			if (AnyRequested)
				await SetAnyGroupAsync(result, queryableByExists, getKey);

			if (!ItemsRequested)
				return result;
			
			if (FilterItem != null)
				queryableBySelectMany = queryableBySelectMany.ModifyQueryInsidePaging(ApplyFilter);
			
			await CalculateOffsetAsync(queryableBySelectMany);
			var entities = await queryableBySelectMany
				.ModifyQueryInsidePaging(ApplySortingAndPaging)
				.AsNoTracking()
				.ToListAsync(_context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));

			// Every requested parent gets its edges and page info; a parent without rows gets none
			// of the lookup's rows.
			var entitiesGroupedByPk = entities.ToLookup(getKey.Compile());
			foreach (var (key, connection) in result)
				SetPlatformEdgesAndInfo(connection, entitiesGroupedByPk[key].ToList());

			return result;
		}

		/// <summary>
		/// Unlike the other overload, only parents that received rows get edges and page info; the
		/// rest keep empty Edges and no page info. The filter is applied before counting, so counts
		/// and any reflect filtered rows.
		/// </summary>
		public async Task<Dictionary<TKeyRecord, PlatformConnection<TEntity>>>
			GetDictionaryPlatformConnectionAsync<TKeyRecord, TOwner>(IQueryable<TEntity> queryableBySelectMany,
				IEnumerable<TKeyRecord> entities)
				where TKeyRecord : class, IKeyRecord
		{
			var result = entities.ToDictionary(key => key,
				_ => new PlatformConnection<TEntity>
				{
					Edges = new()
				});

			if (FilterItem != null)
				queryableBySelectMany = queryableBySelectMany.ModifyQueryInsidePaging(ApplyFilter);

			if (TotalCountRequested)
				await SetTotalCountGroupAsync<TKeyRecord, TOwner>(result, queryableBySelectMany);

			if (AnyRequested)
				await SetAnyGroupAsync<TKeyRecord, TOwner>(result, queryableBySelectMany);

			if (!ItemsRequested)
				return result;

			await CalculateOffsetAsync(queryableBySelectMany);

			var records = await queryableBySelectMany
				.ModifyQueryInsidePaging(ApplySortingAndPaging)
				.AsNoTracking()
				.ToListAsync(q => q.ModifySelectManyWithJoinResult<TKeyRecord, TOwner, TEntity>(), _context.ServiceProvider,
					new QueryContext<TEntity>(_context.BaseContext!));
			
			// Left is the parent key record and Right the entity. Every Left must be one of the
			// passed records, since the dictionary indexer throws for an unknown key.
			var recordSets = records.ToLookup(join => join.Left, join => join.Right);
			foreach (var set in recordSets)
				SetPlatformEdgesAndInfo(result[set.Key], set.ToList());

			return result;
		}

		/// <summary>
		/// Count, any and edges all come from a single search result. Any is derived from the total
		/// count rather than queried. Cursors are built from the hit, and no InvertSorting reversal
		/// is applied here.
		/// </summary>
		public async Task<PlatformConnection<TEntity>> GetFtConnectionAsync(IQueryable<TEntity> query)
		{
			var result = new PlatformConnection<TEntity>();
			
			var (totalCount, relationLoadedCountToTotal, sourceWithFtHits) = await GetFtResultAsync(query);
			result.RelationLoadedCountToTotal = relationLoadedCountToTotal;
			result.TotalCount = totalCount;
			result.Any = totalCount > 0;
			result.Edges = new List<PlatformEdge<TEntity>>();
			var count = 0;
			foreach (var (source, sourceHit) in sourceWithFtHits)
			{
				var edge = new PlatformEdge<TEntity>(source, GetCursor(sourceHit, count));
				FillFullTextHit(edge, sourceHit);
				result.Edges.Add(edge);
				count++;
			}
			SetPageInfo(result);
			return result;
		}

		private async Task<(int totalCount, PlatformRelationLoadedCountToTotal, List<Tuple<TEntity, FullTextResultHit>>)>
			GetFtResultAsync(IQueryable<TEntity> query)
		{
			var ftSearchCore = new FullTextSearchCore<TEntity>(this);
			return await ftSearchCore.SearchAsync(query);
		}

		/// <summary>
		/// Highlights is always a list, empty when the hit has none; each highlight key is
		/// converted with ToFLLC to form the field name.
		/// </summary>
		private static void FillFullTextHit(PlatformEdge<TEntity> edge, FullTextResultHit sourceHit)
		{
			edge.FullTextHit = new FullTextHit
			{
				Score = sourceHit.Score,
				Highlights = new()
			};
			if (sourceHit.Highlights == null)
				return;
			foreach (var (key, value) in sourceHit.Highlights)
			{
				edge.FullTextHit.Highlights.Add(new FullTextHighlight
				{
					Field = key.ToFLLC(),
					Matches = value.ToList()
				});
			}
		}

		/// <summary>
		/// Reversal is in place and happens before indexing. With InvertSorting and fetched [C, B,
		/// A], the edges become A at 0, B at 1 and C at 2.
		/// </summary>
		private void SetPlatformEdgesAndInfo<T>(PlatformConnection<T> platformConnection, List<T> records) where T : class
		{
			if (InvertSorting)
				records.Reverse();
			platformConnection.Edges = records
				.Select((record, index) => new PlatformEdge<T>(record, GetCursor(record, index)))
				.ToList();
			SetPageInfo(platformConnection);
		}

		/// <summary>
		/// Has no type constraint so it can also be passed to ModifyQueryInsidePaging for inner
		/// per-parent queries.
		/// </summary>
		public IQueryable<T> ApplyFilter<T>(IQueryable<T> query)
		{
			var providerArgs = new ProviderArgs(_context.ServiceProvider);
			if (FilterItem != null)
				query = query.Where(FilterItem, providerArgs);
			return query;
		}

		/// <summary>
		/// Sorting must precede paging so that the page slices an ordered sequence.
		/// </summary>
		private IQueryable<T> ApplySortingAndPaging<T>(IQueryable<T> query) where T : class
		{
			query = ApplySorting(query);
			query = ApplyPaging(query);
			return query;
		}

		/// <summary>
		/// Grouping runs in the database. Rows keyed k1, k1 and k2 give k1 a count of 2 and k2 a
		/// count of 1. Keys with no rows keep their default TotalCount.
		/// </summary>
		private async Task SetTotalCountGroupAsync<TKey>(Dictionary<TKey, PlatformConnection<TEntity>> result,
			IQueryable<TEntity> query, Expression<Func<TEntity, TKey>> getKey)
		{
			Func<IQueryable<TEntity>, IQueryable<KeyCounter<TKey>>> countPerKeyQuery =
				entities => entities
					.GroupBy(getKey)
					.Select(gr => new KeyCounter<TKey>
					{
						Key = gr.Key,
						Count = gr.Count()
					});
			var countPerKey = await query
				.AsNoTracking()
				.GroupCountAsync(countPerKeyQuery, _context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));
			foreach (var group in countPerKey)
				result[group.Key].TotalCount = group.Count;
		}

		/// <summary>
		/// Only keys that appear among the filtered rows are set to true; the others keep their
		/// default.
		/// </summary>
		private async Task SetAnyGroupAsync<TKey>(Dictionary<TKey, PlatformConnection<TEntity>> result,
			IQueryable<TEntity> query, Expression<Func<TEntity, TKey>> getKey) where TKey : class
		{
			Func<IQueryable<TEntity>, IQueryable<TKey>> distinctKeysQuery =
				entities => entities
					.Select(getKey)
					.Distinct();

			var groupedKeys = await query
				.AsNoTracking()
				.ToListAsync(distinctKeysQuery, _context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));
			foreach (var key in groupedKeys)
				result[key].Any = true;
		}

		/// <summary>
		/// Loads one Left per joined row and counts in memory. Three joined rows for parent P and
		/// one for Q give P a count of 3 and Q a count of 1.
		/// </summary>
		private async Task SetTotalCountGroupAsync<TKeyRecord,TOwner>(
			Dictionary<TKeyRecord, PlatformConnection<TEntity>> result,
			IQueryable<TEntity> query)
			where TKeyRecord : class, IKeyRecord
		{
			var parentKeys = await query
				.AsNoTracking()
				.ToKeyRecordListForGroupAsync<TEntity, TKeyRecord>(entities => entities
						.ModifySelectManyWithJoinResult<TKeyRecord, TOwner, TEntity>()
						.Select(j => j.Left),
					_context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));
			var keyGroups = parentKeys.GroupBy(k => k);
			var countPerKey = keyGroups.Select(gr => new KeyCounter<TKeyRecord>
			{
				Key = gr.Key,
				Count = gr.Count()
			});
			foreach (var group in countPerKey)
				result[group.Key].TotalCount = group.Count;
		}

		/// <summary>
		/// Distinct runs inside the query, so each parent key is loaded once.
		/// </summary>
		private async Task SetAnyGroupAsync<TKeyRecord,TOwner>(Dictionary<TKeyRecord, PlatformConnection<TEntity>> result,
			IQueryable<TEntity> query) where TKeyRecord : class,IKeyRecord
		{
			var groupedKeys = await query
				.AsNoTracking()
				.ToKeyRecordListForGroupAsync<TEntity, TKeyRecord>(entities => entities
						.ModifySelectManyWithJoinResult<TKeyRecord, TOwner, TEntity>()
						.Select(j => j.Left)
						.Distinct(),
					_context.ServiceProvider, new QueryContext<TEntity>(_context.BaseContext!));
			foreach (var key in groupedKeys)
				result[key].Any = true;
		}

		/// <summary>
		/// Adds a descending full-text score order item unless the client already orders by score.
		/// </summary>
		private void AddFtScoreOrderItemIfNeeded()
		{
			var hasFtScoreItem = OrderBy.HighLevelItems.Any(item => item.IsFtScore);
			if (hasFtScoreItem)
				return;

			// Requires the request's order item type to have a parameterless constructor and a
			// property named _FtScore; otherwise creation or the null-forgiving GetProperty fails
			// at runtime.
			var orderItem = (OrderItem) Activator.CreateInstance(OrderBy.OrderItemType)!;
			OrderBy.OrderItemType
				.GetProperty("_FtScore")!
				.SetValue(orderItem, SortDirection.Descending);

			orderItem.EnsurePathAndDirection();
			var newItems = new List<OrderItem>();
			var firstFt = true;
			// The score item is inserted once, just before the first high-level item whose path
			// parts are the same reference as a primary-key order item. Score then ranks ahead of
			// the key tiebreaker. If no item matches (the client sorts by the key itself), the score
			// item is added last, where it leaves the order as given.
			foreach (var item in OrderBy.HighLevelItems)
			{
				if (firstFt && OrderBy.OrderPKItems.Any(x => ReferenceEquals(x.BuiltPathParts, item.BuiltPathParts)))
				{
					newItems.Add(orderItem);
					firstFt = false;
				}
				newItems.Add(item);
			}
			if (firstFt)
				newItems.Add(orderItem);
			// OrderBy is the context's own container, so the new list changes ordering for the
			// whole request, including ApplySorting in subclasses.
			OrderBy.HighLevelItems = newItems;
		}
	}
}
