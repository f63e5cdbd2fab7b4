/*
 * Each method wraps the fetch delegate in a GraphQL.DataLoader loader built inside a factory
 * lambda and passes that factory, with loaderKey and configName, to the context's GetOrAdd. A
 * loader is therefore constructed only when the context calls the factory, and the options of a
 * later call with the same key take effect only if it does. The two GetOrAddBatchLoader overloads
 * differ only in how fetched results are matched to the requested keys.
 */
using GraphQL.DataLoader;

namespace Briraria.Platform.GraphQL.Services.DataLoaders;

/// <summary>
/// The loaders of GraphQL.DataLoader, kept in a <see cref="PlatformDataLoaderContext"/> under their key.
/// </summary>
public static class PlatformDataLoaderContextExtensions
{
	public static IDataLoader<T> GetOrAddLoader<T>(this PlatformDataLoaderContext context, string loaderKey,
		Func<Task<T>> fetchDelegate, string? configName = null)
		=> context.GetOrAdd(loaderKey, () => new SimpleDataLoader<T>(_ => fetchDelegate()), configName);

	/// <summary>
	/// The delegate returns results already keyed, and keys it leaves out resolve to defaultValue;
	/// the default maxBatchSize of int.MaxValue means batches are not split.
	/// </summary>
	public static IDataLoader<TKey, T> GetOrAddBatchLoader<TKey, T>(this PlatformDataLoaderContext context, string loaderKey,
		Func<IEnumerable<TKey>, CancellationToken, Task<IDictionary<TKey, T>>> fetchDelegate,
		IEqualityComparer<TKey>? keyComparer = null, T defaultValue = default!, int maxBatchSize = int.MaxValue,
		string? configName = null) where TKey : notnull
		=> context.GetOrAdd(loaderKey,
			() => new BatchDataLoader<TKey, T>(fetchDelegate, keyComparer, defaultValue, maxBatchSize), configName);

	/// <summary>
	/// Here the results are a flat list, and keySelector gives each result's key so it can be
	/// matched to a requested key.
	/// </summary>
	public static IDataLoader<TKey, T> GetOrAddBatchLoader<TKey, T>(this PlatformDataLoaderContext context, string loaderKey,
		Func<IEnumerable<TKey>, CancellationToken, Task<IEnumerable<T>>> fetchDelegate, Func<T, TKey> keySelector,
		IEqualityComparer<TKey>? keyComparer = null, T defaultValue = default!, int maxBatchSize = int.MaxValue,
		string? configName = null) where TKey : notnull
		=> context.GetOrAdd(loaderKey,
			() => new BatchDataLoader<TKey, T>(fetchDelegate, keySelector, keyComparer, defaultValue, maxBatchSize),
			configName);

	/// <summary>
	/// The ILookup may hold several values per key, and a key it lacks yields an empty sequence.
	/// </summary>
	public static IDataLoader<TKey, IEnumerable<T>> GetOrAddCollectionBatchLoader<TKey, T>(this PlatformDataLoaderContext context,
		string loaderKey, Func<IEnumerable<TKey>, CancellationToken, Task<ILookup<TKey, T>>> fetchDelegate,
		IEqualityComparer<TKey>? keyComparer = null, int maxBatchSize = int.MaxValue, string? configName = null)
		where TKey : notnull
		=> context.GetOrAdd(loaderKey,
			() => new CollectionBatchDataLoader<TKey, T>(fetchDelegate, keyComparer, maxBatchSize), configName);
}
