using GraphQL.DataLoader;

namespace Briraria.Platform.GraphQL.Services.DataLoaders;

/// <summary>
/// A loader of the request context. A global loader carries its key and the moment its waiting
/// window ends; other requests may join it until then.
/// </summary>
public class DataLoaderInfo
{
	public readonly object ResponsibleChangeLock = new();

	private readonly DateTime? _startTime;

	public DataLoaderInfo(IDataLoader loader)
	{
		Loader = loader;
	}

	public DataLoaderInfo(IDataLoader loader, string loaderKey, TimeSpan waitingTime, bool canLoaderBeStartedBeforeStartTime)
	{
		Loader = loader;
		LoaderKey = loaderKey;
		_startTime = DateTime.UtcNow + waitingTime;
		CanLoaderBeStartedBeforeStartTime = canLoaderBeStartedBeforeStartTime;
	}

	/// <summary>
	/// Local loaders first, then global ones by the time left of their window.
	/// </summary>
	public static Comparison<DataLoaderInfo> ComparisonToSortForExecution { get; } =
		(x, y) => (x.LeftTime ?? TimeSpan.MinValue).CompareTo(y.LeftTime ?? TimeSpan.MinValue);

	public IDataLoader Loader { get; }

	public string? LoaderKey { get; }

	public bool IsGlobal => _startTime.HasValue;

	public bool? GotResponsibleOwner { get; set; }

	public TimeSpan? LeftTime => _startTime - DateTime.UtcNow;

	public bool CanLoaderBeStartedBeforeStartTime { get; }
}
