/*
 * Turns a mutation input of the form "handle#<client handle>" into a blob URI source. The text
 * after the delimiter is parsed as a client handle, the blob APIs are asked for that handle's blob
 * info, and the blob's URI is wrapped in a BlobUriSource. Callers check CanDeserialize first,
 * because DeserializeAsync does not check the prefix again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Middleware;
using GraphQL.Types.Relay;

namespace Briraria.Platform.GraphQL.Services.Mutations;

internal class ClientHandleMutationInputToHandleSourceDeserializer : IMutationInputToHandleSourceDeserializer
{
    private const string Delimiter = "#";
    private const string Prefix = "handle#";
    private IEnumerable<IBusinessBlobApi> _businessBlobApis;

    public ClientHandleMutationInputToHandleSourceDeserializer(IEnumerable<IBusinessBlobApi> apis)
    {
        _businessBlobApis = apis;
    }

    public bool CanDeserialize(string source)
    {
        return !string.IsNullOrEmpty(source) && source.StartsWith(Prefix);
    }

    public async Task<IHandleSource> DeserializeAsync(string source, IMiddlewareContext middlewareContext)
    {
        // Splits on every "#", so "handle#abc" gives two parts, while a handle that itself
        // contains "#" gives three and is rejected below. TrimEntries removes spaces around each
        // part.
        var parts = source.Split(Delimiter, StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            throw new InvalidOperationException("Wrong handle in mutation");
        }

        var clientHandle = BlobLoadClientHandle.Deserialize(parts[1]);
        var blobInfo = await _businessBlobApis.GetBlobInfoAsync(clientHandle, middlewareContext);
        return new BlobUriSource(blobInfo.Uri);
    }
}
