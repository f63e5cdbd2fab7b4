/*
 * Holds one field that matched a full-text search, together with its matches.
 */
using System.Collections.Generic;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;

public class FullTextHighlight
{
    public string Field { get; set; }
    public List<string> Matches { get; set; }
}
