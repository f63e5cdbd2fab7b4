/*
 * Holds a settable, nullable PlatformDataLoaderContext for code that shares it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Briraria.Platform.GraphQL.Services.DataLoaders;

public interface IPlatformDataLoaderContextAccessor
{
    PlatformDataLoaderContext? Context { get; set; }
}
