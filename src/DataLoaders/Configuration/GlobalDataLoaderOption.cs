/*
 * Named options for one global data loader; WaitingTimeMs becomes the window in which other
 * requests can join it.
 */
namespace Briraria.Platform.GraphQL.Services.DataLoaders.Configuration;

public class GlobalDataLoaderOption
{
	public string Name { get; set; }
	public int WaitingTimeMs { get; set; }

	public GlobalDataLoaderOption()
	{
	}

	public GlobalDataLoaderOption(string name, int waitingTimeMs)
	{
		this.Name = name;
		this.WaitingTimeMs = waitingTimeMs;
	}
}
