/*
 * Input type for ComparisonTargetSet<T> that gives each field a resource description keyed by
 * "TargetSet" plus the member name. A key missing from the resources leaves the description null.
 */
using System;
using System.Reflection;

using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class ComparisonTargetSetGraphType<T> : AutoInput<Briraria.Platform.Storage.Filters.ComparisonTargetSet<T>>
{
    protected override FieldType? CreateField(MemberInfo memberInfo)
    {
        // AutoInput's field creation runs first, so its flag-enum and StringAsEnum handling still
        // applies.
        var field = base.CreateField(memberInfo);

        if (field != null)
            field.Description = Resources.ResourceManager.GetString($"TargetSet{memberInfo.Name}");

        return field;
    }

    private string GetTypeName(Type type)
        => type.Name.Replace("Int32", "Int").Replace("Int64", "Long").Replace("Double", "Float").Replace("TimeSpan", "Microseconds");
}
