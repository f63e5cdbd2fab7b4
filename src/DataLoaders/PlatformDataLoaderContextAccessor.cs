/*
 * Keeps the current request's loader context in an AsyncLocal, so each async flow sees its own
 * context and the flows it starts inherit it.
 */
namespace Briraria.Platform.GraphQL.Services.DataLoaders;

/// <inheritdoc />
public class PlatformDataLoaderContextAccessor : IPlatformDataLoaderContextAccessor
{
	/// <inheritdoc />
	public PlatformDataLoaderContext? Context
	{
		get => _current.Value;
		set => _current.Value = value;
	}

	private readonly AsyncLocal<PlatformDataLoaderContext?> _current = new();
}
