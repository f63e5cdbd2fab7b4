/*
 * Runs a connection query whose filter holds a full-text comparison by first asking an indexed
 * search service for hits and then loading the matching entities from the database, pairing each
 * loaded entity with its hit. The public search builds, by reflection, a key-record type from the
 * entity's primary-key types and calls a generic pipeline with it. That pipeline initialises the
 * filter with the index and splits the requested ordering into the part the index can sort and the
 * rest. It then either pages straight from the index batch by batch, or collects all hits, counts
 * them and loads a database page joined with them. State is shared through the query strategy, the
 * full-text filter item and the full-text data, which the index service fills between calls.
 */
using System.Diagnostics;
using System.Reflection;

using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Comparision;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Filters.FilterItems;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.Storage.Ordering;

using LinqKit;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using static Briraria.Platform.GraphQL.Services.Properties.Resources;

namespace Briraria.Platform.GraphQL.Services.Queries;

/// <summary>
/// One instance holds one search for one query strategy. The constructor fixes the searched filter
/// item and the score ordering. The search methods then change the filter item, the order
/// containers and the full-text data as they go.
/// </summary>
internal sealed class FullTextSearchCore<TEntity>
		where TEntity : class, IKeyedEntity {
	/// <summary>
	/// Owner name used both in the error when the index service is missing and as the key under
	/// which index notifications are put on the query context.
	/// </summary>
	private const string NotificationOwner = "IIndexedSearchService";

	private readonly ConnectionQueryStrategy<TEntity> _queryStrategy;

	private readonly IIndexedSearchService _ftService;
	private readonly ILogger<FullTextSearchCore<TEntity>> _logger;
	private readonly FullTextOption _fullTextOption;

	private readonly ComparisonFilterItem _fullTextFilterItem;
	private readonly OrderItem? _scoreOrderItem;
	private readonly FullTextFilter _fullTextFilter;

	/// <summary>
	/// The count also runs when only existence is asked, since AnyRequested alone turns it on.
	/// </summary>
	private bool TotalCountRequested => _queryStrategy.TotalCountRequested || _queryStrategy.AnyRequested;
	private bool ItemsRequested => _queryStrategy.ItemsRequested;
	private bool HighlightsRequested => _queryStrategy.HighlightsRequested;
	private QueryFilterItem FilterItem => _queryStrategy.FilterItem;
	private CancellationToken CancellationToken => _queryStrategy.CancellationToken;
	private OrderItemsContainer OrderBy => _queryStrategy.OrderBy;
	private bool InvertSorting => _queryStrategy.InvertSorting;
	/// <summary>
	/// Direction of index paging, forward when no direction is given. Example: InvertSorting true
	/// with a strategy asking search-after gives ShouldSearchAfter false, so GoForward is false and
	/// the next cursor comes from the first hit of a batch.
	/// </summary>
	private bool GoForward => ShouldSearchAfter ?? true;

	/// <summary>
	/// Lifted XOR on a nullable bool: null whenever the strategy gives no direction; otherwise
	/// inverted sorting flips the direction, matching the inverted sort fields sent to the index.
	/// </summary>
	private bool? ShouldSearchAfter => _queryStrategy.InvertSorting ^ _queryStrategy.ShouldSearchAfter;

	private OrderItemsContainer _fullTextOrderItemsContainer = null!; // Инициализируется в методе InitFilterAsync
	/// <summary>
	/// True only when every requested order item went into the index container; it chooses the
	/// row-number ordering path over the database sort path.
	/// </summary>
	private bool _onlyFullTextOrdering;
	/// <summary>
	/// Cursor values sent to the index; set only when ordering is wholly index-sortable, otherwise
	/// null, so the index is searched without a cursor.
	/// </summary>
	private object[]? SortValues { get; set; }

	/// <summary>
	/// Services come from the strategy's provider: a missing search service throws, a missing
	/// option falls back to defaults and a missing logger only silences logging. The first
	/// full-text comparison in the filter tree becomes the searched item, and First throws when
	/// there is none; the score order item may be null.
	/// </summary>
	public FullTextSearchCore(ConnectionQueryStrategy<TEntity> queryStrategy) {
		_ftService = queryStrategy.ServiceProvider.GetService<IIndexedSearchService>()
				?? throw new InvalidOperationException(string.Format(FTServiceNotRegistered, NotificationOwner));

		_queryStrategy = queryStrategy;

		_fullTextOption = queryStrategy.ServiceProvider.GetService<FullTextOption>() ?? new FullTextOption();
		_logger = queryStrategy.ServiceProvider.GetService<ILogger<FullTextSearchCore<TEntity>>>();
		_ftService = queryStrategy.ServiceProvider.GetService<IIndexedSearchService>();

		_fullTextFilterItem = queryStrategy.FilterItem.ChildrenDeep
				.OfType<ComparisonFilterItem>()
				.First(x => x.IsFullText);

		_scoreOrderItem = queryStrategy.OrderBy.HighLevelItems.FirstOrDefault(o => o.IsFtScore);

		// A comparison with no entity property is searched as a group.
		_fullTextFilter = new FullTextFilter {
				EntityType = FilterItem.EntityType,
				Value = _fullTextFilterItem.FullTextValue,
				PropertyName = _fullTextFilterItem.PropertyName,
				IsGroup = _fullTextFilterItem.EntityProperty == null,
				Options = _fullTextFilterItem.FullTextQueryOptions
		};
	}
	/// <summary>
	/// The key-record type depends on the entity's primary key, so it is chosen at run time and the
	/// generic pipeline is invoked through reflection. Example: one int key property gives
	/// KeyRecord&lt;int, double&gt;; a key factory for that type is built first and passed on.
	/// </summary>
	public async Task<(int TotalCount, PlatformRelationLoadedCountToTotal PlatformRelationLoadedCountToTotal, List<Tuple<TEntity, FullTextResultHit>> Results)> SearchAsync(
			IQueryable<TEntity> query) {
		var ftRecordType = GetFtRecordType(FilterItem.EntityInterfacePrimaryKeyProperties);
		var keyRecordFactory = typeof(FullTextResultHitExtensions).GetMethod("GetKeyRecordFactory")!
				.MakeGenericMethod(ftRecordType)
				.Invoke(this, [FilterItem.EntityInterfacePrimaryKeyProperties, true]);

		return await (Task<(int TotalCount, PlatformRelationLoadedCountToTotal PlatformRelationLoadedCountToTotal,
				List<Tuple<TEntity, FullTextResultHit>>)>)
				GetType().GetMethod(nameof(SearchAsyncGeneric), BindingFlags.NonPublic | BindingFlags.Instance)!
						.MakeGenericMethod(ftRecordType)
						.Invoke(this, [query, keyRecordFactory]);
	}

	private async Task<(int TotalCount, PlatformRelationLoadedCountToTotal PlatformRelationLoadedCountToTotal,
			List<Tuple<TEntity, FullTextResultHit>> Results)> SearchAsyncGeneric
					<TFtRecord>(IQueryable<TEntity> query,
					IKeyRecordFactory<TFtRecord> keyRecordFactory)
			where TFtRecord : class, IKeyRecord {
		// A fresh id ties together all log lines of this call.
		var callIdText = $"callId = {Guid.NewGuid()}";

		if (!FilterItem.TreeContainsFullText)
			throw new NotSupportedException(NoFtCriteria);

		// Must come first: it fills the full-text data and sets the index order container, the
		// only-full-text flag and SortValues, which every later step reads.
		await InitFilterAsync();

		// A cursored query ordered only by indexed fields pages straight from the index in
		// batches, with no separate total count; the page of a record needs its row number instead.
		if (_queryStrategy is CursoredConnectionStrategy<TEntity> and not RowNumberCursoredConnectionStrategy<TEntity>
				&& _onlyFullTextOrdering) {
			return await GetOnlyFtSortResultsAsync(query, _fullTextOption.FullTextSearchSize, callIdText, keyRecordFactory);
		}

		return await GetFtResultsAsync(query, _fullTextOption.FullTextDbBatchSize, callIdText, keyRecordFactory);
	}

	/// <summary>
	/// Up to two index passes run: one without a cursor that gathers every hit for the count, and
	/// one with the cursor for the page, skipped when there is no cursor and the first pass's hits
	/// can be reused. The count returned is the database count, or zero when no count was
	/// requested.
	/// </summary>
	private async Task<(int TotalCount, PlatformRelationLoadedCountToTotal PlatformRelationLoadedCountToTotal,
			List<Tuple<TEntity, FullTextResultHit>> Results)> GetFtResultsAsync<TFtRecord>(IQueryable<TEntity> query, int ftSize
			, string callIdText, IKeyRecordFactory<TFtRecord> keyRecordFactory)
			where TFtRecord : class, IKeyRecord {
		List<Tuple<TEntity, FullTextResultHit>> finalResults = [];

		List<FullTextResultHit>? allHits = null;
		var totalCount = 0;

		if (TotalCountRequested) {
			var ftArgs = CreateFtArgs(ftSize);

			allHits = await GetAllResultHitsAsync(ftArgs, callIdText);

			totalCount = await GetTotalCountAsync(query, callIdText, allHits);
		}

		if (!ItemsRequested)
			return (totalCount, PlatformRelationLoadedCountToTotal.Equal, finalResults);

		// Если SortValues == null, то можно использовать данные по пейджингу из предыдущего ifa (если totalCount also requested).
		if (SortValues != null || allHits == null) {
			var ftArgs = CreateFtArgs(ftSize, SortValues, ShouldSearchAfter);
			allHits = await GetAllResultHitsAsync(ftArgs, callIdText);
		}

		// Both paths join the database rows with the hits' key records; they differ in whether the
		// page is ordered by row number over the hits or by the database sort.
		if (_onlyFullTextOrdering)
			await SetFinalResultOnlyFullTextOrderAsync(query, callIdText, finalResults, allHits, keyRecordFactory);
		else
			await SetFinalResultAsync(query, callIdText, finalResults, allHits, keyRecordFactory);

		await FillHighlightsIfNeededAsync(finalResults, callIdText);

		return (totalCount, PlatformRelationLoadedCountToTotal.Equal, finalResults);
	}

	/// <summary>
	/// Each index batch is searched and its keys loaded from the database under the other filters;
	/// rows accumulate until a page is full or the index runs out. The count returned is the number
	/// of rows loaded, not a total. Example: page size 20, batches of 50 hits keeping 12 then 15
	/// rows stop at 27, report Unknown and return the first 20.
	/// </summary>
	private async Task<(int TotalCount, PlatformRelationLoadedCountToTotal PlatformRelationLoadedCountToTotal,
			List<Tuple<TEntity, FullTextResultHit>> Results)> GetOnlyFtSortResultsAsync<TFtRecord>(IQueryable<TEntity> query
			, int ftSize, string callIdText, IKeyRecordFactory<TFtRecord> keyRecordFactory)
			where TFtRecord : class, IKeyRecord {
		var ftArgs = SortValues != null
				? CreateFtArgs(ftSize, SortValues, ShouldSearchAfter)
				: CreateFtArgs(ftSize);

		List<JoinResult<TEntity, TFtRecord>> selectedResults = [];
		Dictionary<TFtRecord, FullTextResultHit> ftAllResultDictionary = [];
		var fullSizeLoaded = false;
		while (true) {
			await IndexerSearchAsync(ftArgs, callIdText);

			var fullTextData = GetFullTextDataWithCheck(_fullTextFilter);

			if (!fullTextData.BatchHits.Any()) {
				fullSizeLoaded = true;
				break;
			}

			// A short batch means the index has no more hits, so the loop ends after this batch.
			if (fullTextData.BatchHits.Count < ftArgs.Size)
				fullSizeLoaded = true;

			var ftResultDictionary = fullTextData.BatchHits.GetDictionaryKeyRecordAndFullTextResultHitGeneric(
					FilterItem.EntityInterfacePrimaryKeyProperties, true, keyRecordFactory: keyRecordFactory);
			// Merged by key so that a later lookup for any loaded row finds its hit; on a
			// duplicate key the first hit kept wins.
			ftResultDictionary.ForEach(x => {
				if (!ftAllResultDictionary.ContainsKey(x.Key)) {
					ftAllResultDictionary.Add(x.Key, x.Value);
				}
			});

			// Only this batch's keys take part in the row-number ordering and join for this load.
			_fullTextOrderItemsContainer.KeyRecords = ftResultDictionary.Keys;

			var newQuery = _queryStrategy.ApplyFilter(query);
			newQuery = _fullTextOrderItemsContainer.AddOrderByAsRowNumberFullText(newQuery, _scoreOrderItem!);

			var pkValuesAndEntities = await LoadFromDbAsync<TFtRecord>(newQuery, callIdText);

			selectedResults.AddRange(pkValuesAndEntities);

			// The loop stops once the index is exhausted or enough rows are gathered; otherwise
			// the cursor moves past this batch.
			if (fullSizeLoaded || selectedResults.Count >= _queryStrategy.PageSize)
				break;

			ftArgs.ShouldSearchAfter = GoForward;
			ftArgs.SortValues = GoForward
					? fullTextData.BatchHits.LastOrDefault()?.SortValues
					: fullTextData.BatchHits.FirstOrDefault()?.SortValues;
		}

		var loadedCount = selectedResults.Count;
		// Equal only when nothing more could follow: the index ran out or the page was not filled;
		// otherwise more rows may exist.
		var loadedCountToTotal = fullSizeLoaded || loadedCount < _queryStrategy.PageSize
				? PlatformRelationLoadedCountToTotal.Equal
				: PlatformRelationLoadedCountToTotal.Unknown;

		selectedResults = selectedResults.Take(_queryStrategy.PageSize).ToList();

		List<Tuple<TEntity, FullTextResultHit>> sortedResults = new();
		MoveBatchToProvedHitsAndFillResults(_fullTextFilter.FullTextData!, selectedResults, ftAllResultDictionary,
				sortedResults, !InvertSorting);

		await FillHighlightsIfNeededAsync(sortedResults, callIdText);

		return (loadedCount, loadedCountToTotal, sortedResults);
	}

	/// <summary>
	/// Keeps searching while each batch comes back full, moving the cursor past it each time.
	/// Example: size 1000 with batches of 1000, 1000 and 300 makes three calls and gathers 2300
	/// hits; an exact multiple costs one extra call that returns none. ftArgs is changed in place.
	/// </summary>
	private async Task<List<FullTextResultHit>> GetAllResultHitsAsync(IndexerSearchArgs ftArgs, string callIdText) {
		var allHits = new List<FullTextResultHit>();

		var continueLoading = true;

		while (continueLoading) {
			await IndexerSearchAsync(ftArgs, callIdText);

			var fullTextData = GetFullTextDataWithCheck(_fullTextFilter);

			allHits.AddRange(fullTextData.BatchHits);

			continueLoading = fullTextData.BatchHits.Count == ftArgs.Size;

			if (continueLoading) {
				ftArgs.ShouldSearchAfter = GoForward;
				ftArgs.SortValues = GoForward
						? fullTextData.BatchHits.LastOrDefault()?.SortValues
						: fullTextData.BatchHits.FirstOrDefault()?.SortValues;
			}

			// Leaves the shared full-text data with an empty batch once its hits are copied.
			fullTextData.BatchHits = [];
		}

		return allHits;
	}

	/// <summary>
	/// The filter item carries all hits only while the count query is built and run, and it is
	/// cleared afterwards, so later applications of the filter do not see them.
	/// </summary>
	private async Task<int> GetTotalCountAsync(IQueryable<TEntity> query, string callIdText,
			IEnumerable<FullTextResultHit> allHits) {
		_fullTextFilterItem.AllFullTextResultHit = allHits;

		query = _queryStrategy.ApplyFilter(query);

		var totalCount = await LoadCountFromDbAsync(query, callIdText);

		_fullTextFilterItem.AllFullTextResultHit = null!;

		return totalCount;
	}

	/// <summary>
	/// Builds two key dictionaries from the same hits, one for the index container and the result
	/// lookup and one for the strategy's ordering. It then filters the query, orders it by row
	/// number over the hits, works out the offset and loads one page.
	/// </summary>
	private async Task SetFinalResultOnlyFullTextOrderAsync<TFtRecord>(
			IQueryable<TEntity> query,
			string callIdText,
			List<Tuple<TEntity, FullTextResultHit>> finalResults,
			IEnumerable<FullTextResultHit> allHits,
			IKeyRecordFactory<TFtRecord> keyRecordFactory)
			where TFtRecord : class, IKeyRecord {
		// The full-text comparison item is marked to be skipped when the filter is applied; the
		// hits' key records carry the match instead.
		_fullTextFilterItem.SkipFilter = true;

		var ftResultDictionary = allHits.GetDictionaryKeyRecordAndFullTextResultHitGeneric(
				FilterItem.EntityInterfacePrimaryKeyProperties, true, keyRecordFactory: keyRecordFactory);

		_fullTextOrderItemsContainer.KeyRecords = ftResultDictionary.Keys;
		// The row number of a record orders by the hits' scores, which give the index's order.
		OrderBy.KeyRecords = allHits.GetDictionaryKeyRecordAndFullTextResultHitGeneric(
				FilterItem.EntityInterfacePrimaryKeyProperties, false, keyRecordFactory: keyRecordFactory).Keys;

		query = _queryStrategy.ApplyFilter(query);
		query = _fullTextOrderItemsContainer.AddOrderByAsRowNumberFullText(query, _scoreOrderItem!);

		// The offset is computed on the filtered, ordered query and before paging, which uses it.
		await _queryStrategy.CalculateOffsetAsync(query);

		query = _queryStrategy.ApplyPaging(query);

		var pkValuesAndEntities = await LoadFromDbAsync<TFtRecord>(query, callIdText);

		MoveBatchToProvedHitsAndFillResults(_fullTextFilter.FullTextData!, pkValuesAndEntities, ftResultDictionary,
				finalResults, !InvertSorting);
	}

	/// <summary>
	/// Used when some ordering needs the database: the hits' keys go to the strategy's order
	/// container, and the database's own sort orders the page.
	/// </summary>
	private async Task SetFinalResultAsync<TFtRecord>(IQueryable<TEntity> query,
			string callIdText,
			List<Tuple<TEntity, FullTextResultHit>> finalResults,
			IEnumerable<FullTextResultHit> allHits,
			IKeyRecordFactory<TFtRecord> keyRecordFactory)
			where TFtRecord : class, IKeyRecord {
		_fullTextFilterItem.SkipFilter = true;

		var ftResultDictionary = allHits.GetDictionaryKeyRecordAndFullTextResultHitGeneric(
				FilterItem.EntityInterfacePrimaryKeyProperties, false, keyRecordFactory: keyRecordFactory);

		OrderBy.KeyRecords = ftResultDictionary.Keys;

		query = _queryStrategy.ApplyFilter(query);
		query = _queryStrategy.ApplySorting(query);

		// The offset is calculated on the sorted query, whose join with the hits keeps the rows found.
		await _queryStrategy.CalculateOffsetAsync(query);

		query = _queryStrategy.ApplyPaging(query);

		var pkValuesAndEntities = await LoadFromDbAsync<TFtRecord>(query, callIdText);

		MoveBatchToProvedHitsAndFillResults(_fullTextFilter.FullTextData!, pkValuesAndEntities, ftResultDictionary,
				finalResults, !InvertSorting);

		// The database orders this page, so a cursor holds the values of the whole ordering, the
		// hit's score in the place of the score.
		foreach (var (entity, hit) in finalResults)
			hit.SortValues = OrderBy.HighLevelItems.Select(item => item.IsFtScore
					? hit.Score : item.GetRecordDeepValue(entity, _queryStrategy.ServiceProvider)).ToArray();
	}

	/// <summary>
	/// Pairs each loaded row with its hit by key and adds both to the proved hits and to the
	/// results. Appending keeps the database order, while inserting at the front reverses it,
	/// undoing the inverted sort. Example: rows A, B, C under inverted sorting give C, B, A. A row
	/// whose key is missing from the dictionary throws.
	/// </summary>
	private static void MoveBatchToProvedHitsAndFillResults<TFtRecord>(FullTextData fullTextData,
			IEnumerable<JoinResult<TEntity, TFtRecord>> pkValuesAndEntities,
			Dictionary<TFtRecord, FullTextResultHit> currentProvedHitsDictionary,
			List<Tuple<TEntity, FullTextResultHit>> sortedResults,
			bool append)
			where TFtRecord : class, IKeyRecord {
		fullTextData.ProvedHits ??= [];

		// ReSharper disable PossiblyMistakenUseOfParamsMethod
		var action = append
				? result => {
					var ftResult = currentProvedHitsDictionary[result.Right];
					fullTextData.ProvedHits.Add(ftResult);
					sortedResults.Add(new Tuple<TEntity, FullTextResultHit>(result.Left, ftResult));
				}
				: new Action<JoinResult<TEntity, TFtRecord>>(result => {
					var ftResult = currentProvedHitsDictionary[result.Right];
					fullTextData.ProvedHits.Insert(0, ftResult);
					sortedResults.Insert(0, new Tuple<TEntity, FullTextResultHit>(result.Left, ftResult));
				});
		// ReSharper restore PossiblyMistakenUseOfParamsMethod

		foreach (var result in pkValuesAndEntities)
			action(result);

		fullTextData.BatchHits.Clear();
	}

	/// <summary>
	/// Counts through the strategy's provider and context, timing and logging the call.
	/// </summary>
	private async Task<int> LoadCountFromDbAsync(IQueryable<TEntity> query, string callIdText) {
		Stopwatch sw = new();
		sw.Start();

		var totalCount = await query.CountAsync(_queryStrategy.ServiceProvider,
				new QueryContext<TEntity>(_queryStrategy.BaseContext));

		sw.Stop();
		LogInfo($"Загрузка количества из БД по ключам из FT поиска заняла {sw.ElapsedMilliseconds} мс, " +
				$"всего {totalCount}, {callIdText}.");

		return totalCount;
	}

	/// <summary>
	/// Loads without tracking and projects each row into a pair of entity and key record; callers
	/// look the key record up in their hit dictionaries.
	/// </summary>
	private async Task<List<JoinResult<TEntity, TFtRecord>>> LoadFromDbAsync<TFtRecord>(IQueryable<TEntity> query,
			string callIdText)
			where TFtRecord : IKeyRecord {
		Stopwatch sw = new();
		sw.Start();

		List<JoinResult<TEntity, TFtRecord>> pkValuesAndEntities = await query
				.AsNoTracking()
				.ToListAsync(q => q.ModifySelectManyWithJoinResult<TEntity, TFtRecord>(),
						_queryStrategy.ServiceProvider, new QueryContext<TEntity>(_queryStrategy.BaseContext));

		sw.Stop();
		LogInfo($"Загрузка из БД по ключам из FT поиска заняла {sw.ElapsedMilliseconds} мс, " +
				$"результатов {pkValuesAndEntities.Count}, {callIdText}.");

		return pkValuesAndEntities;
	}

	/// <summary>
	/// The service writes its hits into the filter's full-text data rather than returning them. Any
	/// notification it leaves is passed to the query context under the owner name.
	/// </summary>
	private async Task IndexerSearchAsync(IndexerSearchArgs ftArgs, string callIdText) {
		Stopwatch sw = new();
		sw.Start();
		await _ftService.SearchAsync(_fullTextFilter, ftArgs, CancellationToken);

		if (!string.IsNullOrEmpty(_fullTextFilter.FullTextData.Notification))
			_queryStrategy.BaseContext.SetNotificationToQuery(NotificationOwner, _fullTextFilter.FullTextData.Notification);

		sw.Stop();
		LogInfo($"Вызов {nameof(_ftService)}.{nameof(_ftService.SearchAsync)} " +
				$"занял {sw.ElapsedMilliseconds} мс, результатов {_fullTextFilter.FullTextData?.BatchHits?.Count}, " +
				$"тип {_fullTextFilter.EntityType.Name}, {callIdText}.");
	}

	/// <summary>
	/// Depending on the option, highlights come either inside the search through IncludeHighlight
	/// or from this separate call. Either way, once highlights are requested every result must
	/// carry them, or the request fails.
	/// </summary>
	private async Task FillHighlightsIfNeededAsync(List<Tuple<TEntity, FullTextResultHit>> finalResults,
			string callIdText) {
		if (HighlightsRequested && _fullTextOption.FillHighlightsSeparately) {
			Stopwatch sw = new();
			sw.Start();
			await _ftService.FillHighlightsAsync(_fullTextFilter, null, CancellationToken);

			sw.Stop();
			LogInfo($"Вызов {nameof(_ftService)}.{nameof(_ftService.FillHighlightsAsync)} " +
					$"занял {sw.ElapsedMilliseconds} мс, {callIdText}.");
		}

		if (HighlightsRequested && finalResults.Any(r => r.Item2.Highlights == null))
			throw new Exception(FTHighlightsNotFilled);
	}

	/// <summary>
	/// Builds a key-record type from the key property types, with nullable types unwrapped, plus a
	/// trailing double. At most four type slots exist, so up to three key properties are allowed
	/// and more throw; no key properties give null.
	/// </summary>
	private static Type? GetFtRecordType(IReadOnlyList<PropertyInfo> keyProperties) {
		if (!keyProperties.Any())
			return null;

		var genericTypes = keyProperties.Select(k => k.PropertyType.UnwrapNullableType()).ToList();
		genericTypes.Add(typeof(double));

		var genericDefinition = genericTypes.Count switch {
				1 => typeof(KeyRecord<>),
				2 => typeof(KeyRecord<,>),
				3 => typeof(KeyRecord<,,>),
				4 => typeof(KeyRecord<,,,>),
				_ => throw new ArgumentOutOfRangeException()
		};

		return genericDefinition.MakeGenericType(genericTypes.ToArray());
	}

	/// <summary>
	/// Разделяет входящий OrderItemsContainer либо на два отдельных контейнера для FT и стандартного порядка, либо на два контейнера
	/// стандартного порядка - в первом только те OrderItems, которые совпадают с соответствующими (по BuildPath) OrderItems из
	/// FT поискового стринга, а во втором - все остальные OrderItems.
	/// Если _queryStrategy.SortValues != null, то диапазоны sortValue также разделяются по этим двум контейнерам.
	/// </summary>
	private void SeparateOrderItemsContainers(OrderItemsContainer sourceOrderItemsContainer,
			Func<OrderItem, bool> isFullTextOrder) {
		// The index leads the ordering only if the first item is an index field and also either
		// the score or a primary-key path.
		var firstOrderItem = sourceOrderItemsContainer.HighLevelItems[0];
		var isOrderByFt = isFullTextOrder(firstOrderItem);
		isOrderByFt &= firstOrderItem.IsFtScore ||
				sourceOrderItemsContainer.OrderPKItems.Any(x => x.BuiltPath == firstOrderItem.BuiltPath);

		// Led by a field that the index does not sort by, the page is ordered and its cursor
		// applied by the database, so the index gives all its hits and takes no cursor values.
		if (!isOrderByFt) {
			_fullTextOrderItemsContainer = GetOrderWithFtScoreAndPkOrder(sourceOrderItemsContainer);
			return;
		}

		List<object>? ftSortValues = _queryStrategy.SortValues is null
				? null
				: [_queryStrategy.SortValues[0]];

		var fullTextOrderItems = new List<OrderItem>([firstOrderItem]);

		// Later items join the index container as long as each is an index field; after the first
		// that is not, none joins, and a score item further on falls back to the
		// score-and-primary-key container. Example: [Id, Price, Score] with Price not indexed
		// gives [Id, Score]. Cursor values are kept by position.
		for (var i = 1; i < sourceOrderItemsContainer.HighLevelItems.Count; i++) {
			var orderItem = sourceOrderItemsContainer.HighLevelItems[i];

			if (isOrderByFt)
				isOrderByFt = isFullTextOrder(orderItem);

			if (isOrderByFt) {
				fullTextOrderItems.Add(orderItem);
				ftSortValues?.Add(_queryStrategy.SortValues![i]);
			}
			else if (orderItem.IsFtScore) {
				_fullTextOrderItemsContainer = GetOrderWithFtScoreAndPkOrder(sourceOrderItemsContainer);
				return;
			}
		}

		_fullTextOrderItemsContainer = new OrderItemsContainer(
				sourceOrderItemsContainer.OrderItemType, _queryStrategy.ServiceProvider,
				fullTextOrderItems,
				sourceOrderItemsContainer.OrderPKItems);

		// Example: for [Score, Title, Id], if the index reports all three as its fields, the index
		// container takes them all, ordering is index-only and the three cursor values are kept.
		_onlyFullTextOrdering = fullTextOrderItems.Count == OrderBy.HighLevelItems.Count;

		// Searched after the leading terms alone, the index would drop the hits that tie on them;
		// so when the database orders the page, it also applies the cursor, as above.
		SortValues = _onlyFullTextOrdering ? ftSortValues?.ToArray() : null;
	}

	/// <summary>
	/// Keeps, in their order, the score item and the items on a primary-key path; all others are
	/// left to the database.
	/// </summary>
	private OrderItemsContainer GetOrderWithFtScoreAndPkOrder(OrderItemsContainer sourceOrderItemsContainer) {
		var fullTextOrderItems = new List<OrderItem>();

		for (var i = 0; i < sourceOrderItemsContainer.HighLevelItems.Count; i++) {
			var item = sourceOrderItemsContainer.HighLevelItems[i];
			if (item.IsFtScore || sourceOrderItemsContainer.OrderPKItems.Any(pk => pk.BuiltPath == item.BuiltPath)) {
				fullTextOrderItems.Add(item);
			}
		}

		return new OrderItemsContainer(
				sourceOrderItemsContainer.OrderItemType, _queryStrategy.ServiceProvider,
				fullTextOrderItems,
				sourceOrderItemsContainer.OrderPKItems);
	}

	/// <summary>
	/// The service prepares the filter first, then the tree's full-text flag is recalculated. The
	/// filled data is attached to the filter item before the ordering is split by the index's own
	/// field list.
	/// </summary>
	private async Task InitFilterAsync() {
		await _ftService.InitFilterAsync(_fullTextFilter, CancellationToken);

		FilterItem.RecalculateTreeContainsFullText();

		var fullTextData = GetFullTextDataWithCheck(_fullTextFilter);

		_fullTextFilterItem.FullTextData = fullTextData;

		SeparateOrderItemsContainers(OrderBy, item => fullTextData.IsFullTextField(item.BuiltPath));
	}

	private static FullTextData GetFullTextDataWithCheck(FullTextFilter fullTextFilter) => fullTextFilter.FullTextData ??
			throw new Exception(NoFullTextData);

	/// <summary>
	/// Sort fields come from the index container and are inverted when the whole sort is;
	/// highlights are asked for here only when they are not filled separately.
	/// </summary>
	private IndexerSearchArgs CreateFtArgs(int ftSize, object?[]? sortValues = null, bool? shouldSearchAfter = null) {
		var sortFields = GetSortFieldsForFtService(_fullTextOrderItemsContainer, InvertSorting);

		return new IndexerSearchArgs {
				Size = ftSize,
				SortFields = sortFields.ToArray(),
				SortValues = sortValues,
				ShouldSearchAfter = shouldSearchAfter,
				IncludeHighlight = HighlightsRequested && !_fullTextOption.FillHighlightsSeparately
		};
	}

	/// <summary>
	/// Example: a container with only Title gives Title followed by _FtScore, both inverted under
	/// inverted sorting.
	/// </summary>
	private static List<Tuple<string, SortDirection>> GetSortFieldsForFtService(OrderItemsContainer orderBy,
			bool invertDirection = false) {
		List<Tuple<string, SortDirection>> sortFields = [];

		var hasFtScore = false;

		foreach (var item in orderBy.HighLevelItems) {
			if (!hasFtScore)
				hasFtScore = item.IsFtScore;

			sortFields.Add(new Tuple<string, SortDirection>(item.BuiltPath,
					invertDirection ? item.Direction.Invert() : item.Direction));
		}

		// Score is always added as the last sort field when absent, giving the index a tie-breaker
		// for search-after cursors. The default here is descending, inverted with the other fields.
		if (!hasFtScore)
			sortFields.Add(new Tuple<string, SortDirection>("_FtScore", invertDirection
					? Briraria.Platform.Storage.Ordering.SortDirection.Descending.Invert()
					: Briraria.Platform.Storage.Ordering.SortDirection.Descending));

		return sortFields;
	}

	/// <summary>
	/// The logger may be null, in which case nothing is logged.
	/// </summary>
	private void LogInfo(string message) {
		_logger?.LogInformation(message);
	}
}
