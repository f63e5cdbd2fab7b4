/*
 * Input type for count operation sets over a query filter. Each created field gets a resource
 * description keyed by "Operation" plus the field name rather than the member name.
 */
using System.Reflection;

using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Filters.OperationSets;
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class CountOperationSetGraphType<TQueryFilter> : 
    AutoRegisteringInputObjectGraphType<CountOperationSet<TQueryFilter>>
    where TQueryFilter : QueryFilter
{
    protected override FieldType? CreateField(MemberInfo memberInfo)
    {
        var field = base.CreateField(memberInfo);

        // Fields that the base declines to create come back null and are passed through unchanged.
        if (field != null)
            field.Description = Resources.ResourceManager.GetString($"Operation{field.Name}");

        return field;
    }
}
