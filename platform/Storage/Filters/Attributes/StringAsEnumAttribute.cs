namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>
/// A string property exposed to clients as the enum <see cref="EnumType"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class StringAsEnumAttribute(Type enumType) : Attribute
{
    public Type EnumType { get; } = enumType;
}
