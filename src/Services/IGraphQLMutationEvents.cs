using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Services;

/// <summary>
/// Defines lifecycle events for mutation operations involving actions.
/// </summary>
/// <typeparam name="TArgument">The type of arguments passed to the mutation.</typeparam>
public interface IGraphQLMutationEvents<TArgument>
{
    /// <summary>
    /// Called before executing an action mutation.
    /// </summary>
    /// <param name="middlewareContext">The middleware context associated with the mutation.</param>
    /// <param name="operationArgs">The args passed to the mutation extension.</param>
    Task StartOperationAsync(IMiddlewareContext middlewareContext, TArgument operationArgs);

    /// <summary>
    /// Called after an action mutation fails, allowing failure handling logic to be injected.
    /// </summary>
    /// <param name="middlewareContext">The middleware context associated with the mutation.</param>
    /// <param name="exception">The exception that caused the failure.</param>
    Task EndFailedOperationAsync(IMiddlewareContext middlewareContext, Exception exception);

    /// <summary>
    /// Called after an action mutation completes successfully.
    /// </summary>
    /// <param name="middlewareContext">The middleware context associated with the mutation.</param>
    Task EndSuccessfulOperationAsync(IMiddlewareContext middlewareContext);
}

/// <summary>
/// Events of the standard (create, update, delete) mutations.
/// </summary>
public interface IGraphQLStandardMutationEvents : IGraphQLMutationEvents<GraphQLStandardMutationEventsArgs>
{
}

/// <summary>
/// Events of the custom [Api] mutations.
/// </summary>
public interface IGraphQLCustomMutationEvents : IGraphQLMutationEvents<GraphQLCustomMutationEventsArgs>
{
}
