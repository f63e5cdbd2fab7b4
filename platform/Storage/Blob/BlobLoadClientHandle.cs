using System.Buffers.Text;
using System.Text.Json;

namespace Briraria.Platform.Storage.Blob;

/// <summary>
/// What a client gets for a handle field to download its file from the blob store, and sends back (as
/// "handle#" + the serialized text) to give another record the same file.
/// </summary>
public class BlobLoadClientHandle
{
    public string InterfaceName { get; set; } = "";

    public string Path { get; set; } = "";

    /// <summary>A token of <see cref="BlobApiJsonWebToken"/> that the blob store checks on download.</summary>
    public string? JsonWebToken { get; set; }

    public object[] PKValues { get; set; } = [];

    /// <summary>The handle as base64url-encoded JSON (no '#', so that it fits into "handle#...").</summary>
    public string Serialize() => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(this));

    public static BlobLoadClientHandle Deserialize(string value)
    {
        var handle = JsonSerializer.Deserialize<BlobLoadClientHandle>(Base64Url.DecodeFromChars(value))
                     ?? throw new FormatException("Wrong client handle.");
        // JSON gives the key values back as JsonElement; they become plain values again.
        handle.PKValues = handle.PKValues.Select(v => v is JsonElement e ? ToValue(e) : v).ToArray();
        return handle;
    }

    private static object ToValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()!,
        JsonValueKind.Number => element.TryGetInt64(out var l) ? l : (object)element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new FormatException($"Wrong key value in client handle: {element}.")
    };
}
