/*
 * Input type for operation sets over enum TEnum, named after TEnum with "OperationSetInput"
 * appended. Its fields get resource descriptions keyed by "Operation" plus the field name.
 */
using System;
using System.Reflection;

using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Filters.OperationSets;

namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class EnumOperationSetGraphType<TEnum> : 
    AutoRegisteringInputObjectGraphType<EnumOperationSet<TEnum>>
    where TEnum : struct, Enum
{
    public EnumOperationSetGraphType()
    {
        Name = typeof(TEnum).Name + "OperationSetInput";
    }

    protected override FieldType? CreateField(MemberInfo memberInfo)
    {
        // Returning null leaves HasFlag out of the type, so only flags enums expose it.
        if (memberInfo.Name == "HasFlag" && !typeof(TEnum).IsEnumFlag()) 
            return null;

        var field = base.CreateField(memberInfo);

        if (field != null)
            field.Description = Resources.ResourceManager.GetString($"Operation{field.Name}");

        return field;
    }
}
