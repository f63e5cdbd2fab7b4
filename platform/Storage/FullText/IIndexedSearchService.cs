namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// Client of the full-text index.
/// </summary>
public interface IIndexedSearchService
{
    /// <summary>Prepares the search and sets <see cref="FullTextFilter.FullTextData"/> (with its full-text fields).</summary>
    Task InitFilterAsync(FullTextFilter filter, CancellationToken cancellationToken);

    /// <summary>Puts the next batch of hits into <see cref="FullTextData.BatchHits"/> (and a notice, if any).</summary>
    Task SearchAsync(FullTextFilter filter, IndexerSearchArgs args, CancellationToken cancellationToken);

    /// <summary>Fills the highlights of <paramref name="hits"/>, or of <see cref="FullTextData.ProvedHits"/> when null.</summary>
    Task FillHighlightsAsync(FullTextFilter filter, IEnumerable<FullTextResultHit>? hits, CancellationToken cancellationToken);
}
