namespace Briraria.Platform.Storage.Attributes;

/// <summary>
/// On a property of a per-model order-item class: the type (usually the entity interface) whose property of the
/// same name is sorted by, or leads to the nested sort terms.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PropertyOwnerAttribute(Type ownerType) : Attribute
{
    public Type OwnerType { get; } = ownerType;
}
