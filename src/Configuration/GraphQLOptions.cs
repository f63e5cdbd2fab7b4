namespace Briraria.Platform.GraphQL.Services.Configuration;

/// <summary>
/// Both switches are on by default.
/// </summary>
public class GraphQLOptions
{
    public bool IsClearChangeTracker { get; set; } = true;

    public bool IsThrowNotFoundEntityError { get; set; } = true;
}
