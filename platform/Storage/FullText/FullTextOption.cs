namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// Batch sizes of the full-text search and whether highlights are fetched by a separate call.
/// </summary>
public class FullTextOption
{
    /// <summary>Hits per index call when the page is read straight from the index order.</summary>
    public int FullTextSearchSize { get; set; } = 100;
    /// <summary>Hits per index call when all hits are collected for the database.</summary>
    public int FullTextDbBatchSize { get; set; } = 1000;
    public bool FillHighlightsSeparately { get; set; }
}
