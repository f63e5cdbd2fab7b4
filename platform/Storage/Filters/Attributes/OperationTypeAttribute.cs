namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>
/// Marks a property of a navigation operation set with the operation it performs.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class OperationTypeAttribute(OperationType operationType) : Attribute
{
    public OperationType OperationType { get; } = operationType;
}
