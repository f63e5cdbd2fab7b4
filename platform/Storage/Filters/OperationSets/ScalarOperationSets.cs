/*
 * Operation sets of scalars without a useful order: Guid offers equality and In/NotIn lists, bool
 * offers only equality, and each Nullable variant adds an IsNull test to the operations of its
 * base set.
 */
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class GuidOperationSet : SimpleOperationSet
{
    public Guid? Equal { get; set; }
    public Guid? NotEqual { get; set; }
    public Guid[]? In { get; set; }
    public Guid[]? NotIn { get; set; }
}

public class NullableGuidOperationSet : GuidOperationSet
{
    public bool? IsNull { get; set; }
}

public class BoolOperationSet : SimpleOperationSet
{
    public bool? Equal { get; set; }
    public bool? NotEqual { get; set; }
}

public class NullableBoolOperationSet : BoolOperationSet
{
    public bool? IsNull { get; set; }
}

/// <summary>
/// Binary data can only be tested for null.
/// </summary>
public class NullableByteArrayOperationSet : SimpleOperationSet
{
    public bool? IsNull { get; set; }
}
