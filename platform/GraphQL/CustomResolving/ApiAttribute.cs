namespace Briraria.Platform.GraphQL.CustomResolving;

public enum RequestType
{
    Query,
    Mutation,
}

/// <summary>
/// Marks a public method of an API class as a custom query or mutation field.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ApiAttribute : Attribute
{
    public RequestType RequestType { get; set; } = RequestType.Query;

    /// <summary>
    /// The field name; the method name when not set.
    /// </summary>
    public string? FieldName { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// The configuration name of the data loader that runs the method.
    /// </summary>
    public string? LoaderName { get; set; }

    /// <summary>
    /// The data context interface that the method works on; overrides the one of the class.
    /// </summary>
    public Type? DataContextType { get; set; }
}

/// <summary>
/// Marks a class whose [Api] methods become fields.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ApiClassAttribute : Attribute
{
    public Type? DataContextType { get; set; }
}
