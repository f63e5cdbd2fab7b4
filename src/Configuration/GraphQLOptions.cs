namespace Briraria.Platform.GraphQL.Services.Configuration;

/// <summary>
/// The first two switches are on by default.
/// </summary>
public class GraphQLOptions
{
    public bool IsClearChangeTracker { get; set; } = true;

    public bool IsThrowNotFoundEntityError { get; set; } = true;

    /// <summary>
    /// A failed mutation's payload gets the raw message of any error (OldGraphQlExceptionHandlingService), not only
    /// the messages of client errors (DefaultGraphQlExceptionHandlingService).
    /// </summary>
    public bool IsOldMutationErrorHandling { get; set; }
}
