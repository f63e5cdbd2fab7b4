/*
 * Registers custom fields and custom arguments on a GqlMetadataAdapter. It walks the supplied
 * collections and hands each item to the adapter's own AddCustomFields or AddCustomArgument
 * method, and it ignores null collections.
 */
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.CustomResolving;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using System.Collections.Generic;

namespace Briraria.Platform.GraphQL.Services.Extensions;

internal static class GqlMetadataAdapterExtensions
{
    internal static void AddCustomFields(this GqlMetadataAdapter gqlMetadata, IEnumerable<CustomApiSource>? customApiSources)
    {
        if (customApiSources is null)
            return;

        foreach (var customApiSource in customApiSources)
        {
            // A source whose Types is null contributes nothing and is skipped instead of throwing.
            if (customApiSource.Types is not null)
            {
                foreach (var type in customApiSource.Types)
                    gqlMetadata.AddCustomFields(type);
            }
        }
    }

    internal static void AddCustomArguments(this GqlMetadataAdapter gqlMetadata, IEnumerable<CustomArgumentInfo>? customArguments)
    {
        if (customArguments is null)
            return;

        foreach (var customArgument in customArguments)
        {
            gqlMetadata.AddCustomArgument(customArgument);
        }
    }
}
