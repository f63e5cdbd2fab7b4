namespace Briraria.Platform.GraphQL.Common;

/// <summary>
/// A C# type by name; TypeIfStandard is the type itself when it is known here (a .NET type or a
/// type of this assembly), null for a type of the model.
/// </summary>
public class CSTypeInfo
{
    public string Name { get; }

    public Type? TypeIfStandard { get; }

    public CSTypeInfo(Type type)
    {
        Name = type.Name;
        TypeIfStandard = type;
    }

    internal CSTypeInfo(string name, Type? typeIfStandard)
    {
        Name = name;
        TypeIfStandard = typeIfStandard;
    }
}

/// <summary>
/// What a simple property's type means for the API: its C# type and the filter operation set
/// (null when the property can't be filtered).
/// </summary>
public class HbmTypeInfo
{
    public CSTypeInfo CSType { get; }

    public CSTypeInfo? OperationSetType { get; set; }

    public bool IsHandle { get; }

    internal HbmTypeInfo(CSTypeInfo csType, CSTypeInfo? operationSetType, bool isHandle)
    {
        CSType = csType;
        OperationSetType = operationSetType;
        IsHandle = isHandle;
    }
}

/// <summary>
/// The standard type names of the mapping files (type="...") and their operation sets: for a
/// nullable property Nullable{X}OperationSet, otherwise {X}OperationSet.
/// </summary>
public static class StandardHbmTypeRegistry
{
    private const string OperationSetsNamespace = "Briraria.Platform.Storage.Filters.OperationSets";

    public static IEnumerable<string> Longs { get; } = ["Int64", "Int32", "Int16", "Byte"];

    public static IEnumerable<string> Doubles { get; } = ["Double", "Single"];

    public static IEnumerable<string> Dates { get; } = ["DateTime", "Date"];

    public static IEnumerable<string> ByteArrays { get; } = ["Binary"];

    /// <summary>
    /// Blob handles: exposed as a string (a download descriptor), filterable by full text only.
    /// </summary>
    public static IEnumerable<string> Handles { get; } = ["Handle"];

    private static readonly Dictionary<string, (Type? ClrType, string OperationSet)> _types = new()
    {
        ["Int64"] = (typeof(long), "LongOperationSet"),
        ["Int32"] = (typeof(int), "LongOperationSet"),
        ["Int16"] = (typeof(short), "LongOperationSet"),
        ["Byte"] = (typeof(byte), "LongOperationSet"),
        ["Double"] = (typeof(double), "DoubleOperationSet"),
        ["Single"] = (typeof(float), "DoubleOperationSet"),
        ["DateTime"] = (typeof(DateTime), "DateTimeOperationSet"),
        ["Date"] = (typeof(DateTime), "DateTimeOperationSet"),
        ["Binary"] = (typeof(byte[]), "ByteArrayOperationSet"),
        ["Handle"] = (null, "HandleOperationSet"),
        ["Guid"] = (typeof(Guid), "GuidOperationSet"),
        ["Decimal"] = (typeof(decimal), "DecimalOperationSet"),
        ["TimeSpan"] = (typeof(TimeSpan), "TimeSpanOperationSet"),
        ["String"] = (typeof(string), "StringOperationSet"),
        ["Boolean"] = (typeof(bool), "BoolOperationSet"),
    };

    /// <summary>
    /// A new instance on each call. Throws for a name that is not a standard type.
    /// </summary>
    public static HbmTypeInfo GetHbmTypeInfo(string hbmType, bool isApiNullable)
    {
        if (!_types.TryGetValue(hbmType, out var type))
            throw new ArgumentException($"'{hbmType}' is not a standard mapping type ({string.Join(", ", Names)}).", nameof(hbmType));

        var isHandle = Handles.Contains(hbmType);
        // Handles have one operation set (full text); a non-null byte array has none.
        string? operationSet = isHandle ? type.OperationSet
            : isApiNullable ? "Nullable" + type.OperationSet
            : ByteArrays.Contains(hbmType) ? null
            : type.OperationSet;

        var csType = type.ClrType != null ? new CSTypeInfo(type.ClrType) : new CSTypeInfo(hbmType, null);
        return new HbmTypeInfo(csType, operationSet == null ? null : OperationSet(operationSet), isHandle);
    }

    internal static IEnumerable<string> Names => _types.Keys;

    internal static bool IsStandard(string hbmType) => _types.ContainsKey(hbmType);

    /// <summary>
    /// The .NET type of a standard type name, null for a handle.
    /// </summary>
    internal static Type? GetClrType(string hbmType) => _types[hbmType].ClrType;

    /// <summary>
    /// An operation set class of this assembly by its name ("LongOperationSet", "EnumOperationSet`1").
    /// </summary>
    internal static CSTypeInfo OperationSet(string name) =>
        new(name, typeof(StandardHbmTypeRegistry).Assembly.GetType($"{OperationSetsNamespace}.{name}"));
}
