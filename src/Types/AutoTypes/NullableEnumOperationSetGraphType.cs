/*
 * Input type for nullable-enum operation sets over TEnum, named after TEnum with
 * "NullableOperationSetInput" appended. Its fields get resource descriptions keyed by "Operation"
 * plus the field name.
 */
using System;
using System.Reflection;

using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Filters.OperationSets;

namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class NullableEnumOperationSetGraphType<TEnum> : 
    AutoRegisteringInputObjectGraphType<NullableEnumOperationSet<TEnum>>
    where TEnum : struct, Enum
{
    public NullableEnumOperationSetGraphType()
    {
        Name = typeof(TEnum).Name + "NullableOperationSetInput";
    }

    protected override FieldType? CreateField(MemberInfo memberInfo)
    {
        // Returning null leaves HasFlag out of the type, so it appears only when TEnum is a flags
        // enum.
        if (memberInfo.Name == "HasFlag" && !typeof(TEnum).IsEnumFlag()) 
            return null;

        var field = base.CreateField(memberInfo);

        if (field != null)
            field.Description = Resources.ResourceManager.GetString($"Operation{field.Name}");

        return field;
    }
}
