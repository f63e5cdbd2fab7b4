using Briraria.Platform.GraphQL.Mutations;
using GraphQL;

namespace Briraria.Platform.GraphQL.Services.Services;

/// <summary>
/// Defines a service for processing GraphQL mutation exceptions
/// and updating the mutation payload with appropriate validation errors.
/// </summary>
internal interface IGraphQlMutationErrorHandlingService
{
    /// <summary>
    /// Handles an exception that occurred during GraphQL mutation execution.
    /// </summary>
    /// <param name="exception">The exception that occurred during mutation execution.</param>
    /// <param name="mutationPayload">The mutation payload to update with validation errors.</param>
    /// <exception cref="ExecutionError">
    /// Thrown when a critical error occurs that cannot be handled gracefully,
    /// or when the exception is not a recognized validation error type.
    /// </exception>
    void Process(Exception exception, IMutationPayload mutationPayload);
}
