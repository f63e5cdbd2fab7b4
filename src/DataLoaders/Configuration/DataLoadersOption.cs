/*
 * Configuration shape for global loaders; the list starts empty rather than null.
 */
namespace Briraria.Platform.GraphQL.Services.DataLoaders.Configuration;

public class DataLoadersOption
{
	public List<GlobalDataLoaderOption> GlobalLoaders { get; set; } = new List<GlobalDataLoaderOption>();
}
