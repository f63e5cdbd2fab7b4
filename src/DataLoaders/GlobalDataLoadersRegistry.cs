using System.Collections.Concurrent;

namespace Briraria.Platform.GraphQL.Services.DataLoaders;

/// <summary>
/// The loaders shared by all requests while their waiting window lasts.
/// </summary>
public class GlobalDataLoadersRegistry
{
	public ConcurrentDictionary<string, DataLoaderInfo> GlobalLoaders { get; } = new();
}
