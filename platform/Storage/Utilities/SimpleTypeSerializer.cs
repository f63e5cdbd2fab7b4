/*
 * Serialize writes each value with a Utf8JsonWriter into a memory stream and decodes the bytes as
 * UTF-8 text. Deserialize parses that text with JsonDocument and maps each array element through
 * Read, so the output of one is the input of the other. The count and order of the values are
 * kept, and an empty array round-trips as "[]". On writing, the runtime type of each value picks
 * its tag; on reading, the tag alone picks the parser.
 */
using System.Globalization;
using System.Text.Json;

namespace Briraria.Platform.Storage.Utilities;

/// <summary>
/// Writes an array of simple values (e.g. the sort values of a cursor) to a string and reads it back with the
/// same types: null, bool, byte, short, int, long, float, double, decimal, string, DateTime (with its kind),
/// DateTimeOffset, Guid, TimeSpan and enums. The string is a JSON array: null, or [type tag, invariant text],
/// or for an enum ["enum", type name, underlying value].
/// </summary>
public static class SimpleTypeSerializer
{
    /// <summary>
    /// Looked up by exact runtime type. A boxed Nullable&lt;int&gt; is already an int or null, but
    /// a type missing here, such as char or uint, makes Write throw NotSupportedException.
    /// </summary>
    private static readonly Dictionary<Type, string> Tags = new()
    {
        [typeof(bool)] = "bool", [typeof(byte)] = "byte", [typeof(short)] = "short", [typeof(int)] = "int",
        [typeof(long)] = "long", [typeof(float)] = "float", [typeof(double)] = "double", [typeof(decimal)] = "decimal",
        [typeof(string)] = "string", [typeof(DateTime)] = "datetime", [typeof(DateTimeOffset)] = "datetimeoffset",
        [typeof(Guid)] = "guid", [typeof(TimeSpan)] = "timespan"
    };

    public static string Serialize(object?[] values)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block, which flushes it before stream.ToArray reads
        // the bytes; without that, buffered JSON could be missing.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var value in values)
                Write(writer, value);
            writer.WriteEndArray();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public static object?[] Deserialize(string value)
    {
        using var document = JsonDocument.Parse(value);
        return document.RootElement.EnumerateArray().Select(Read).ToArray();
    }

    private static void Write(Utf8JsonWriter writer, object? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        var type = value.GetType();
        writer.WriteStartArray();
        if (type.IsEnum)
        {
            writer.WriteStringValue("enum");
            // The full name plus the assembly's simple name, e.g. "Ns.Color, MyAssembly", lets
            // Type.GetType in ReadEnum resolve an enum from another assembly.
            writer.WriteStringValue($"{type.FullName}, {type.Assembly.GetName().Name}");
            // The underlying number is written, not the name, so a value without a name, such as
            // the flags combination 1 | 4, round-trips as "5".
            writer.WriteStringValue(Convert.ToString(Convert.ChangeType(value, Enum.GetUnderlyingType(type)), CultureInfo.InvariantCulture));
        }
        else
        {
            writer.WriteStringValue(Tags.GetValueOrDefault(type) ?? throw new NotSupportedException($"Type {type} is not supported."));
            // "O" keeps DateTime's kind and DateTimeOffset's offset, "c" is the
            // culture-independent TimeSpan form that ParseExact reads back, and "R" keeps float
            // and double exact. Decimal, integers, bool and string go through the invariant
            // Convert.ToString, e.g. true becomes "True", which bool.Parse accepts.
            writer.WriteStringValue(value switch
            {
                DateTime dateTime => dateTime.ToString("O", CultureInfo.InvariantCulture),
                DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("O", CultureInfo.InvariantCulture),
                TimeSpan timeSpan => timeSpan.ToString("c", CultureInfo.InvariantCulture),
                float single => single.ToString("R", CultureInfo.InvariantCulture),
                double number => number.ToString("R", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)
            });
        }

        writer.WriteEndArray();
    }

    private static object? Read(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Null)
            return null;

        // The value text is always the last part, so both the two-part form and the three-part
        // enum form work; an element that is neither null nor an array makes EnumerateArray throw.
        var parts = element.EnumerateArray().Select(e => e.GetString()!).ToArray();
        var text = parts[^1];
        var culture = CultureInfo.InvariantCulture;
        return parts[0] switch
        {
            "bool" => bool.Parse(text),
            "byte" => byte.Parse(text, culture),
            "short" => short.Parse(text, culture),
            "int" => int.Parse(text, culture),
            "long" => long.Parse(text, culture),
            "float" => float.Parse(text, culture),
            "double" => double.Parse(text, culture),
            "decimal" => decimal.Parse(text, culture),
            "string" => text,
            "datetime" => DateTime.Parse(text, culture, DateTimeStyles.RoundtripKind),
            "datetimeoffset" => DateTimeOffset.Parse(text, culture, DateTimeStyles.RoundtripKind),
            "guid" => Guid.Parse(text),
            "timespan" => TimeSpan.ParseExact(text, "c", culture),
            "enum" => ReadEnum(parts[1], text),
            var tag => throw new FormatException($"Unknown value type '{tag}'.")
        };
    }

    private static object ReadEnum(string typeName, string value)
    {
        // throwOnError makes an unknown type or assembly throw instead of returning null.
        var type = Type.GetType(typeName, throwOnError: true)!;
        if (!type.IsEnum)
            throw new FormatException($"'{typeName}' is not an enum type.");

        // Convert.ChangeType parses the invariant text as the underlying type, and Enum.ToObject
        // turns that number into the enum value.
        return Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
    }
}
