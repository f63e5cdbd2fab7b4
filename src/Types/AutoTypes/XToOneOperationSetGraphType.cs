/*
 * Input type for x-to-one operation sets over a query filter. It is named after the first generic
 * argument of the filter's base class, minus its first character.
 */
using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.Storage.Filters.OperationSets;
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class XToOneOperationSetGraphType<TQueryFilter> : 
    AutoRegisteringInputObjectGraphType<XToOneOperationSet<TQueryFilter>>
    where TQueryFilter : QueryFilter
{
    public XToOneOperationSetGraphType()
    {
        var elementTypeName = typeof(TQueryFilter).BaseType.GenericTypeArguments[0].Name;
        // Example: an argument type named IUser gives "UserXToOneOperationSet".
        var typeName = elementTypeName.Substring(1, elementTypeName.Length - 1);
        Name = typeName + "XToOneOperationSet";
    }
}
