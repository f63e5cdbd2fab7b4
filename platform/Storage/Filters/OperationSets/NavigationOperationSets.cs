using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

/// <summary>
/// Operations of a many-to-one / one-to-one link: Matches keeps the rows whose linked object exists
/// and matches the filter; IsNull tests the link for null.
/// </summary>
public class XToOneOperationSet<TQueryFilter> where TQueryFilter : QueryFilter
{
    public TQueryFilter? Matches { get; set; }
    public bool? IsNull { get; set; }
}

/// <summary>
/// Operations of a set: some / every / no linked row matches the filter, and the number of linked rows.
/// </summary>
public class CollectionOperationSet<TQueryFilter> where TQueryFilter : QueryFilter
{
    [OperationType(OperationType.Exists)]
    public TQueryFilter? Exists { get; set; }

    [OperationType(OperationType.All)]
    public TQueryFilter? All { get; set; }

    [OperationType(OperationType.NotExist)]
    public TQueryFilter? NotExist { get; set; }

    [OperationType(OperationType.CountComparison)]
    public CountOperationSet<TQueryFilter>? Count { get; set; }
}

/// <summary>
/// Compares the number of linked rows of a set.
/// </summary>
public class CountOperationSet<TQueryFilter> where TQueryFilter : QueryFilter
{
    public int? Equal { get; set; }
    public int? NotEqual { get; set; }
    public int? Greater { get; set; }
    public int? GreaterOrEqual { get; set; }
    public int? Less { get; set; }
    public int? LessOrEqual { get; set; }
}
