using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

/// <summary>
/// Enum operations; HasFlag (offered for flag enums) keeps the rows that have every bit of the value.
/// </summary>
public class EnumOperationSet<TEnum> : SimpleOperationSet where TEnum : struct, Enum
{
    public TEnum? Equal { get; set; }
    public TEnum? NotEqual { get; set; }
    public TEnum[]? In { get; set; }
    public TEnum[]? NotIn { get; set; }
    public TEnum? HasFlag { get; set; }
}

public class NullableEnumOperationSet<TEnum> : EnumOperationSet<TEnum> where TEnum : struct, Enum
{
    public bool? IsNull { get; set; }
}
