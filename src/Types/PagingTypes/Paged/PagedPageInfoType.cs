/*
 * Page info graph type for paged connections, registered under the fixed name "PagedPageInfo".
 */
namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.Paged;

public class PagedPageInfoType : PlatformPageInfoType
{
    public static readonly string TypeName = "PagedPageInfo";

    public PagedPageInfoType() : base(TypeName)
    {
    }
}
