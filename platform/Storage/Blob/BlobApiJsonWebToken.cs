using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Briraria.Platform.Storage.Blob;

/// <summary>
/// Makes short-lived JSON web tokens (HS256, signed with a key shared with the blob store) that let a client
/// download a file from the blob store.
/// </summary>
public class BlobApiJsonWebToken(byte[] key)
{
    public string GenerateToken(int secondsPeriod)
    {
        var header = Encode(new { alg = "HS256", typ = "JWT" });
        var payload = Encode(new { exp = DateTimeOffset.UtcNow.AddSeconds(secondsPeriod).ToUnixTimeSeconds() });
        var signature = Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes($"{header}.{payload}")));
        return $"{header}.{payload}.{signature}";
    }

    private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
}
