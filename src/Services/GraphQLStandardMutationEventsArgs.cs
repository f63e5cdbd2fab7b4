/*
 * Holds the argument set for standard mutation notifications: action type, operation name and
 * alias, request id, entity interface and key values. A factory passes these notifications to
 * every registered IGraphQLStandardMutationEvents handler in turn. Start receives the argument
 * set; the failure and success notifications receive only the context, or the context and the
 * exception.
 */
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Mutations;

namespace Briraria.Platform.GraphQL.Services.Services;

public class GraphQLStandardMutationEventsArgs
{
    public MutationActionType MutationType { get; set; }
    public string OperationName { get; set; }
    public string OperationAlias { get; set; }
    public string RequestId { get; set; }
    public Type EntityInterface { get; set; }
    public List<object[]> KeyValues { get; set; }
}

public class GraphQLStandardMutationEventsFactory
{
    private IGraphQLStandardMutationEvents[] _events;

    public GraphQLStandardMutationEventsFactory(IEnumerable<IGraphQLStandardMutationEvents> events)
    {
        // The handlers are copied once, so all later calls use the same set in the same order.
        _events = events.ToArray();
    }

    public async Task StartOperationAsync(IMiddlewareContext middlewareContext, GraphQLStandardMutationEventsArgs standardOperationArgs)
    {
        foreach (var processor in _events)
        {
            // Handlers run one at a time. A thrown exception stops the remaining handlers and
            // propagates.
            await processor.StartOperationAsync(middlewareContext, standardOperationArgs);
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
