using System.Collections.Generic;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;

/// <summary>
/// Per-row full-text search result, filled only when the query carries a search text.
/// </summary>
public class FullTextHit
{
    /// <summary>
    /// Коэффициент достоверности совпадиния записи по полнотекстовому поиску query.searchText.
    /// </summary>
    public double? Score { get; set; }
    /// <summary>
    /// Какие именно поля совпали по полнотекстовому поиску query.searchText.
    /// </summary>
    public List<FullTextHighlight> Highlights { get; set; }
}
