/*
 * Converts between page positions and cursor strings in two ways. The opaque converter serializes
 * an array of values with SimpleTypeSerializer, then UTF-8 encodes and Base64 encodes the result,
 * and FromCursor reverses those steps. The transparent converter writes an absolute row offset as
 * a decimal string and parses it back.
 */
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Utilities;
using System.Text;

namespace Briraria.Platform.GraphQL.Services.CursorConverters;

public abstract class CursorConverter
{
    protected CursorConverter()
    {
    }
}

public class OpaqueCursorConverter : CursorConverter
{
    /// <summary>
    /// Serialization or values to a base64-encoded byte string.
    /// </summary>
    /// <param name="values"></param>
    /// <returns></returns>
    public string ToCursor(object?[] values)
    {
        string serializedValues = SimpleTypeSerializer.Serialize(values);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(serializedValues));
    }

    /// <summary>
    /// Deserializing values from base64-encoded byte string.
    /// </summary>
    /// <param name="cursor"></param>
    /// <returns></returns>
    public object?[] FromCursor(string cursor)
    {
        // A string that is not valid Base64 makes Convert.FromBase64String throw a FormatException
        // before deserialization starts.
        var values = Convert.FromBase64String(cursor);
        return SimpleTypeSerializer.Deserialize(Encoding.UTF8.GetString(values));
    }
}

public class TransparentCursorConverter : CursorConverter
{
    public string ToCursor(int offset, int pageRowIndex)
    {
        // The cursor is the absolute row number: an offset of 20 with a page row index of 3 gives
        // "23".
        return (offset + pageRowIndex).ToString();
    }

    public int ToOffset(string cursor)
    {
        if (int.TryParse(cursor, out var result))
            return result;
        
        // A non-numeric cursor is reported as a client error that carries the rejected text,
        // rather than as a parse exception.
        throw new ClientCodeException(Resources.TransparentCursorFormatError.F(cursor));
    }
}
