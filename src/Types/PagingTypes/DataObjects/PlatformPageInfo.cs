/*
 * Page navigation state: whether further pages exist, the boundary cursors, and an optional flag
 * that relevant rows may be missing.
 */
namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;

public class PlatformPageInfo
{
    public bool HasNextPage { get; set; }
    public bool HasPreviousPage { get; set; }
    public string StartCursor { get; set; }
    public string EndCursor { get; set; }
    public bool? SomeRelevantRowsMayBeMissing { get; set; }
}
