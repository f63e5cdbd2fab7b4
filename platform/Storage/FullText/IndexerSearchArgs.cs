using Briraria.Platform.Storage.Ordering;

namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// One index call: batch size, sort fields (order paths, "_FtScore" for the score), and the sort values
/// of the hit to continue after (or before, when <see cref="ShouldSearchAfter"/> is false).
/// </summary>
public class IndexerSearchArgs
{
    public int Size { get; set; }
    public Tuple<string, SortDirection>[] SortFields { get; set; } = [];
    public object?[]? SortValues { get; set; }
    public bool? ShouldSearchAfter { get; set; }
    public bool IncludeHighlight { get; set; }
}
