namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// Results of a full-text search: the hits of the last index batch, the hits confirmed by the
/// database, and an optional notice for the client.
/// </summary>
public class FullTextData
{
    /// <summary>Sort field of the search score; the index can always sort by it.</summary>
    private const string FtScoreField = "_FtScore";

    public List<FullTextResultHit> BatchHits { get; set; } = [];
    public List<FullTextResultHit>? ProvedHits { get; set; }
    public string? Notification { get; set; }

    /// <summary>Order paths (e.g. "Name", "Address.City") the index can sort by; set by the search service.</summary>
    public ISet<string> FullTextFields { get; set; } = new HashSet<string>();

    public bool IsFullTextField(string builtPath) => builtPath == FtScoreField || FullTextFields.Contains(builtPath);
}
