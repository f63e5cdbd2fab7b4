/*
 * GraphQL enumeration named SortDirection that exposes Asc and Desc, mapped to the storage
 * SortDirection values, with localized descriptions.
 */
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Ordering;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Ordering;

public class SortDirectionGT : EnumerationGraphType
{
    public SortDirectionGT()
    {
        Name = "SortDirection";
        Description = Resources.SortDirection;

        Add("Asc", SortDirection.Asc, Resources.Ascending);
        Add("Desc", SortDirection.Desc, Resources.Descending);
    }
}
