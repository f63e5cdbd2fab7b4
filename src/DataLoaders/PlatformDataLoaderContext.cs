using System.Collections.Concurrent;
using Briraria.Platform.GraphQL.Services.DataLoaders.Configuration;
using GraphQL.DataLoader;

namespace Briraria.Platform.GraphQL.Services.DataLoaders;

/// <summary>
/// Holds the data loaders of one query request. Loaders with a configured wait time are also kept
/// in the shared registry, so other requests can join them until they dispatch.
/// </summary>
public class PlatformDataLoaderContext
{
	/// <summary>
	/// Loaders that exist for all requests from all users at the given time. Some loaders stay to exist
	/// for a predefined period for better performance.
	/// </summary>
	private ConcurrentDictionary<string, DataLoaderInfo> GlobalLoaders => _globalRegistry.GlobalLoaders;

	/// <summary>
	/// Loaders that exist only for one GraphQL query / one GraphQL request from a user.
	/// Loaders that have been persisted for a predefined period will lookup their globally cached values before being added to the <see cref="_localLoaderInfos"/>.
	/// Example if loader request is cached in a globalInstance then local dictionary will reference the same instance for the global loader.
	/// </summary>
	private readonly Dictionary<string, DataLoaderInfo> _localLoaderInfos = new();

	// A highly performant queue type optimized for contexts without multithreaded execution
	// https://docs.microsoft.com/en-us/archive/msdn-magazine/2010/may/magazine-2010-may-article-09
	private readonly Queue<DataLoaderInfo> _localQueue = new();

	private GlobalDataLoadersRegistry _globalRegistry;
	private DataLoadersSettings _globalConfig;


	/// <param name="globalLoadersRegistry">Will be used to check if a global loader exists before creating it</param>
	public PlatformDataLoaderContext(
		GlobalDataLoadersRegistry globalLoadersRegistry,
		DataLoadersSettings? globalLoadersConfig = null)
	{
		if (globalLoadersRegistry == null)
		{
			throw new ArgumentNullException(nameof(globalLoadersRegistry));
		}

		this._globalRegistry = globalLoadersRegistry;
		this._globalConfig = globalLoadersConfig;
	}

	/// <summary>
	/// Gets a registered DataLoader, or registers and returns a new one.
	/// </summary>
	/// <typeparam name="TDataLoader">The type of DataLoader</typeparam>
	/// <param name="loaderKey">The key used to identify the instance of the loader within the context to coalesce requested values</param>
	/// <param name="dataLoaderFactory">The function used to create a new instance of the dataLoader</param>
	/// <returns>The specific IDataLoader instance</returns>
	public TDataLoader GetOrAdd<TDataLoader>(
		string loaderKey,
		Func<TDataLoader> dataLoaderFactory,
		string loaderConfigName = null,
		bool canLoaderBeStartedBeforeStartTime = false)
		where TDataLoader : IDataLoader
	{
		if (dataLoaderFactory == null)
		{
			throw new ArgumentNullException(nameof(dataLoaderFactory));
		}

		DataLoaderInfo loaderInfo;

		lock (_localLoaderInfos)
		{
			// A loader without a usable key cannot be found again, so each call creates a new
			// loader that is only queued for dispatch.
			if (!loaderKey.HasValue())
			{
				loaderInfo = new DataLoaderInfo(dataLoaderFactory());
				_localQueue.Enqueue(loaderInfo);
			}
			else if (!_localLoaderInfos.TryGetValue(loaderKey, out loaderInfo))
			{
				// With no config name, or a name missing from the settings, the loader stays local
				// to this request.
				GlobalDataLoaderOption? loaderConfig = loaderConfigName.HasValue() ? _globalConfig?.GlobalLoaderOptions.GetValueOrDefault(loaderConfigName) : null;
				if (loaderConfig != null)
				{
					if (!GlobalLoaders.TryGetValue(loaderKey, out loaderInfo))
					{
						lock (GlobalLoaders)
						{
							//another loader may coalesce loader values while waiting here
							//service loader still has a chance to load response
							if (!GlobalLoaders.TryGetValue(loaderKey, out loaderInfo))
							{
								// The wait comes from configuration; for example, WaitingTimeMs
								// 200 gives a 200 ms window.
								loaderInfo = new DataLoaderInfo(dataLoaderFactory(),
									loaderKey,
									TimeSpan.FromMilliseconds(loaderConfig.WaitingTimeMs),
									canLoaderBeStartedBeforeStartTime);

								GlobalLoaders.TryAdd(loaderKey, loaderInfo);
							}
						}
					}

				}
				else
				{
					loaderInfo = new DataLoaderInfo(dataLoaderFactory());
				}

				// Both local and shared loaders are recorded here, so later calls in this request
				// reuse the same instance without checking the registry.
				_localLoaderInfos.Add(loaderKey, loaderInfo);
				_localQueue.Enqueue(loaderInfo);
			}
		}

		return (TDataLoader)loaderInfo.Loader;
	}

	/// <summary>
	/// Dispatches all registered DataLoaders
	/// </summary>
	public async Task DispatchAllAsync(CancellationToken cancellationToken = default)
	{
		// The queue is copied, not drained, so every loader registered so far is dispatched again
		// on each call.
		List<DataLoaderInfo> queueCopy = new List<DataLoaderInfo>(_localQueue.Count);
		lock (this._localLoaderInfos)
		{
			if (_localQueue.Count == 0)
			{
				return;
			}
			queueCopy.AddRange(_localQueue);
		}

		queueCopy.Sort(DataLoaderInfo.ComparisonToSortForExecution);

		foreach (var loaderInfo in queueCopy)
		{
			if (loaderInfo.IsGlobal)
			{
				var needToSchedule = false;

				// Only the first request to reach a shared loader dispatches it. Requests that
				// joined it wait out its window below, since awaiting a result dispatches the loader.
				if (loaderInfo.GotResponsibleOwner != true)
				{
					lock (loaderInfo.ResponsibleChangeLock)
					{
						if (loaderInfo.GotResponsibleOwner != true)
						{
							loaderInfo.GotResponsibleOwner = true;
							needToSchedule = true;
						}
					}
				}

				if (needToSchedule)
				{
					var delay = loaderInfo.LeftTime!.Value;

					// must be awaited only for the first requests to be coalesced with next loaders
					if (!loaderInfo.CanLoaderBeStartedBeforeStartTime)
					{
						// The request waits out the remaining window so others can add keys. It
						// then removes the loader so later requests start a new one.
						if (delay.Ticks > 0)
						{
							await Task.Delay(delay);
						}

						lock (GlobalLoaders)
						{
							GlobalLoaders.TryRemove(loaderInfo.LoaderKey!, out _);
						}
					}
					else
					{
						// Dispatch starts now, while the removal runs in the background after the
						// delay.
						Task.Run(async () =>
						{
							if (delay.Ticks > 0)
							{
								await Task.Delay(delay);
							}

							lock (GlobalLoaders)
							{
								GlobalLoaders.TryRemove(loaderInfo.LoaderKey!, out _);
							}
						});
					}

					// No cancellation token is passed because other requests share this loader's
					// results.
					await loaderInfo.Loader.DispatchAsync().ConfigureAwait(false);
				}
				else if (!loaderInfo.CanLoaderBeStartedBeforeStartTime && loaderInfo.LeftTime!.Value is { Ticks: > 0 } left)
				{
					await Task.Delay(left);
				}
			}
			else
			{
				await loaderInfo.Loader.DispatchAsync(cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
