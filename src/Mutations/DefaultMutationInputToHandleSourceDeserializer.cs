/*
 * Fallback deserializer that accepts any input, including null or empty, and wraps the string
 * unchanged as a file id source.
 */
using System.Threading.Tasks;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations;

internal class DefaultMutationInputToHandleSourceDeserializer : IMutationInputToHandleSourceDeserializer
{
    public bool CanDeserialize(string source)
    {
        return true;
    }

    public async Task<IHandleSource> DeserializeAsync(string source, IMiddlewareContext middlewareContext)
    {
        return await Task.FromResult(new FileIdSource(source));
    }
}
