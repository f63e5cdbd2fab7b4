/*
 * Builds a GraphQL enumeration from a CLR enum by reflection. Each declared name becomes an enum
 * value, with a description from its Display attribute and a deprecation reason from its obsolete
 * message. Values are kept in a typed EnumValues collection, and parsing and validation of
 * variables accept instances of the enum itself as well as whatever the base type accepts.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Resources;

using GraphQL;
using GraphQL.Conversion;
using GraphQL.Introspection;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Types.Scalars;

/// <summary>
/// Represents a type that can contain a set of name/value pairs representing the options available for this type.
/// </summary>
/// <typeparam name="TEnum">The type of <see cref="Enum"/> that will be represented by this type.</typeparam>
public class BrirariaEnumerationGraphType<TEnum> : EnumerationGraphType where TEnum : Enum
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BrirariaEnumerationGraphType{TEnum}"/> class.
    /// </summary>
    public BrirariaEnumerationGraphType()
    {
        Name = typeof(TEnum).Name;
        var type = typeof(TEnum);

        // Pairs each name with its public static field so that attributes can be read per value.
        var names =
            from n in Enum.GetNames(type)
            let member = type.GetMember(n, System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).First()
            select (n, member);
        var members =
            from e in names
            select (name: e.n,
                value: Enum.Parse(type, e.n),
                description: GetDescription(e.member.GetCustomAttribute<DisplayAttribute>()),
                obsolete: e.member.ObsoleteMessage()
            );

        // Overrides the plain type name assigned at the start of the constructor.
        Name = type.Name.ToPascalCase();
        Description ??= GetDescription(type.GetCustomAttribute<DisplayAttribute>());
        DeprecationReason ??= typeof(TEnum).ObsoleteMessage();
        foreach (var value in members)
        {
            var item = new EnumValueDefinition(value.name, value.value)
            {
                Description = value.description,
                DeprecationReason = value.obsolete
            };
            Add(item);
        }
    }

    private string? GetDescription(DisplayAttribute? displayAttribute)
    {
        // Without a resource type no description is produced, even when the name or description is
        // set.
        if (displayAttribute is null || displayAttribute.ResourceType is null)
        {
            return null;
        }
        var prefix = displayAttribute.GetName();
        prefix = string.IsNullOrEmpty(prefix) ? string.Empty : prefix + ".";
        var description = displayAttribute.GetDescription();
        // Name "Active" with description "In use" gives "Active. In use."; a name alone gives
        // "Active."; a description alone is returned unchanged.
        var result = string.IsNullOrEmpty(prefix) ? description : (string.IsNullOrEmpty(description) ? prefix : prefix + " " + description + ".");
        return result;
    }

    /// <inheritdoc/>
    protected override EnumValuesBase CreateValues() => new EnumValues<TEnum>();

    /// <inheritdoc/>
    public override object? ParseValue(object? value)
    {
        // An enum instance is looked up among the registered values, and if none matches, the
        // value conversion error is thrown.
        return value switch
        {
            TEnum => Values.FindByValue(value)?.Value ?? ThrowValueConversionError(value),
            _ => base.ParseValue(value)
        };
    }

    /// <inheritdoc/>
    public override bool CanParseValue(object? value)
    {
        // Enum.IsDefined is false for unnamed numbers, including flag combinations that have no
        // member of their own.
        return value switch
        {
            TEnum => Enum.IsDefined(typeof(TEnum), value),
            _ => base.CanParseValue(value)
        };
    }
}
