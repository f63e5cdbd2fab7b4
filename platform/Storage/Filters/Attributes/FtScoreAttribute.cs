namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>
/// Marks the <c>_FtScore</c> property of an order item. Sorting by it joins the query with the
/// full-text key records through the public static method <see cref="JoinMethodName"/> of
/// <see cref="DeclaringType"/>, called with (data context resolved as <see cref="DbContextType"/>,
/// key records), and orders by the record property <see cref="FtScorePropertyName"/> of
/// <see cref="KeyRecordType"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class FtScoreAttribute(Type dbContextType, Type keyRecordType, string ftScorePropertyName,
    Type declaringType, string joinMethodName) : Attribute
{
    public Type DbContextType { get; } = dbContextType;
    public Type KeyRecordType { get; } = keyRecordType;
    public string FtScorePropertyName { get; } = ftScorePropertyName;
    public Type DeclaringType { get; } = declaringType;
    public string JoinMethodName { get; } = joinMethodName;
}
