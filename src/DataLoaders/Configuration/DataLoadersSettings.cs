namespace Briraria.Platform.GraphQL.Services.DataLoaders.Configuration;

/// <summary>
/// The global loader options of <see cref="DataLoadersOption"/> by name.
/// </summary>
public class DataLoadersSettings
{
	public DataLoadersSettings(DataLoadersOption option)
	{
		GlobalLoaderOptions = option.GlobalLoaders.ToDictionary(x => x.Name);
	}

	public IReadOnlyDictionary<string, GlobalDataLoaderOption> GlobalLoaderOptions { get; }
}
