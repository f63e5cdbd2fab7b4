namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// One hit of the index: the primary-key values of the row, its score, the values to continue the
/// search after it, and the highlighted matches per field.
/// </summary>
public class FullTextResultHit
{
    /// <summary>Primary-key values by entity interface property name (converted to the property types when used).</summary>
    public IDictionary<string, object?> Keys { get; set; } = new Dictionary<string, object?>();
    public double? Score { get; set; }
    public object?[]? SortValues { get; set; }
    public IDictionary<string, IEnumerable<string>>? Highlights { get; set; }
}
