/*
 * Page info graph type for cursored connections, registered under the fixed name
 * "CursoredPageInfo".
 */
using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.Cursored;

public class CursoredPageInfoType : PlatformPageInfoType
{
    public static readonly string TypeName = "CursoredPageInfo";

    public CursoredPageInfoType() : base(TypeName)
    {
    }
}
