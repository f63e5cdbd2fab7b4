namespace Briraria.Platform.GraphQL.Properties;

/// <summary>
/// Texts of this assembly.
/// </summary>
public static class Resources
{
    public static string OrderByNotSet => "The sort item sets no field to sort by: set exactly one field path that ends in a sort direction.";
}
