/*
 * Passes mutation lifecycle notifications to every registered IGraphQLCustomMutationEvents
 * handler, one after another, in the order the injected sequence gave them. Each handler is
 * awaited before the next starts.
 */
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Services;

public class GraphQLCustomMutationEventsFactory
{
    private IGraphQLCustomMutationEvents[] _events;

    public GraphQLCustomMutationEventsFactory(IEnumerable<IGraphQLCustomMutationEvents> events)
    {
        // Copying to an array fixes the handler set and order once, so each notification walks the
        // same handlers.
        _events = events.ToArray();
    }

    public async Task StartOperationAsync(IMiddlewareContext middlewareContext, GraphQLCustomMutationEventsArgs customOperationArgs)
    {
        foreach (var processor in _events)
        {
            // If a handler throws, the handlers after it are not called for this notification, and
            // the exception reaches the caller.
            await processor.StartOperationAsync(middlewareContext, customOperationArgs);
        }
    }

    public async Task EndFailedOperationAsync(IMiddlewareContext middlewareContext, Exception exception)
    {
        foreach (var processor in _events)
        {
            await processor.EndFailedOperationAsync(middlewareContext, exception);
        };
    }

    public async Task EndSuccessfulOperationAsync(IMiddlewareContext middlewareContext)
    {
        foreach (var processor in _events)
        {
            await processor.EndSuccessfulOperationAsync(middlewareContext);
        }
    }
}
