using Briraria.Platform.GraphQL.Services.DataLoaders.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection;

public static class ServicesCollectionExtensions
{
	public static void AddDataLoadersConfiguration(this IServiceCollection services, IConfiguration configuration, string sectionName)
	{
		// The section is read once at registration. The singleton does not see later configuration
		// changes.
		var option = configuration.GetSection(sectionName).Get<DataLoadersOption>()!;

		services.AddSingleton<DataLoadersSettings>(
			svcProvider =>
			{
				return new DataLoadersSettings(option);
			});
	}
}
