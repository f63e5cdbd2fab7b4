/*
 * Wraps a set of types from which custom API fields are built.
 */
namespace Briraria.Platform.GraphQL.Services.CustomResolving;

internal class CustomApiSource
{
	internal Type[] Types { get; }

	internal CustomApiSource(params Type[] types)
	{
		this.Types = types;
	}
}
