using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

/// <summary>
/// A file (handle) property is filtered only by full-text search of its content.
/// </summary>
public class HandleOperationSet : SimpleOperationSet
{
    public string? FullText { get; set; }
}

/// <summary>
/// Full-text search over a group of fields; the filter property is named like the group.
/// </summary>
public class FTGroupOperationSet : SimpleOperationSet
{
    public string? FullText { get; set; }
}
