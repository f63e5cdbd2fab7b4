/*
 * Runs add, update and delete mutations against a database context and reports their outcome in a
 * mutation payload. Each entry point follows the same order. It builds tracking arguments, starts
 * operation tracking, optionally clears the change tracker and creates the payload. It then builds
 * a mutation node from the argument, stores it on the middleware context, lets the shared visitor
 * process it and saves changes with a MutationContext. Tracking ends as either success or failure.
 * Exceptions from processing or saving are passed to the error-handling service, logged and
 * followed by a second tracker clear, and the payload is still returned.
 */
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Configuration;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

// ReSharper disable ContextualLoggerProblem

namespace Briraria.Platform.GraphQL.Services;

internal class MutationManager<TDbContext> : IMutationManager<TDbContext>
    where TDbContext : IDbContext
{
    private IOptions<GraphQLOptions> _graphQlOptions;

    private readonly ILogger<IMutationManager> _logger;

    private readonly IServiceProvider _serviceProvider;

    private readonly TDbContext _dbContext;

    /// <summary>
    /// One visitor instance drives the processing of every node that this manager handles.
    /// </summary>
    private readonly MutationVisitor<TDbContext> _visitor;

    private readonly IGraphQlMutationErrorHandlingService _mutationErrorHandlingService;

    // Handles GraphQL-related operation events (lifecycle, timing, results) for API tracking
    private readonly GraphQLStandardMutationEventsFactory _apiEventsFactory;

    public MutationManager(IServiceProvider serviceProvider, TDbContext db, ILogger<MutationManager<TDbContext>> logger,
        IOptions<GraphQLOptions> graphQlOptions, MutationVisitor<TDbContext> visitor,
        IGraphQlMutationErrorHandlingService mutationErrorHandlingService, GraphQLStandardMutationEventsFactory apiEventsFactory)
    {
        _serviceProvider = serviceProvider;
        _dbContext = db;
        _logger = logger;
        _graphQlOptions = graphQlOptions;
        _visitor = visitor;
        _mutationErrorHandlingService = mutationErrorHandlingService;
        _apiEventsFactory = apiEventsFactory;
    }

    public async Task<MutationPayload> AddAsync(MutationEntityArgument argument, IMiddlewareContext baseContextData)
    {
        // Populate operation information with all relevant mutation metadata
        var operationArgs = BuildOperationArgs(baseContextData, MutationActionType.Add, argument);
        // Initialize operation tracking components for this API call
        await _apiEventsFactory.StartOperationAsync(baseContextData, operationArgs);

        // Clearing first drops entities tracked by earlier work on the same context, so the save
        // below writes only what this mutation stages. This call, the tracking start and the
        // payload creation all run outside the try, so an exception from any of them reaches the
        // caller with no payload and no failed-operation event.
        ClearChangeTrackerIfNeed();
        var payload = argument.CreatePayload();
        payload.ClientMutationId = argument.ClientMutationId;

        var item = argument.MutationData;
        try
        {
            var addNode = item.GetCreateMutationNode();
            baseContextData.SetMutationNode(addNode);

            await addNode.Process(_visitor, baseContextData);
            // The context is wrapped only after processing, so it reflects what the visitor left.
            // The same instance is then given to the payload, the save and the success event.
            var mutationContext = new MutationContext(baseContextData);
            payload.SetMutationContext(mutationContext);
            // If the save throws, Success stays unset and the catch attaches a freshly built
            // MutationContext instead.
            await _dbContext.SaveChangesAsync(_serviceProvider, mutationContext);
            payload.Success = true;
            // The payload returns the entity value that the processed node holds after the save.
            payload.SetData(addNode.EntityData.EntityValue);

            await _apiEventsFactory.EndSuccessfulOperationAsync(mutationContext);
        }
        catch (Exception ex)
        {
            // A context is attached even when the failure came before one was built, so the
            // payload always carries one on the error path.
            payload.SetMutationContext(new MutationContext(baseContextData));
            OnError(ex, payload);

            // By this point OnError has already cleared the tracker. An exception thrown by this
            // call is not caught.
            await _apiEventsFactory.EndFailedOperationAsync(baseContextData, ex);
        }

        // The payload is returned on both paths, so callers check Success rather than catching
        // exceptions from processing or saving.
        return payload;
    }

    public async Task<MutationPayload> UpdateAsync(MutationEntityArgument argument, IMiddlewareContext baseContextData)
    {
        // Populate operation information with all relevant mutation metadata
        var operationArgs = BuildOperationArgs(baseContextData, MutationActionType.Update, argument);
        // Initialize operation tracking components for this API call
        await _apiEventsFactory.StartOperationAsync(baseContextData, operationArgs);

        ClearChangeTrackerIfNeed();
        var payload = argument.CreatePayload();
        payload.ClientMutationId = argument.ClientMutationId;

        var item = argument.MutationData;
        try
        {
            var updateNode = item.GetUpdateMutationNode();
            baseContextData.SetMutationNode(updateNode);
            await updateNode.Process(_visitor, baseContextData);
            var mutationContext = new MutationContext(baseContextData);
            payload.SetMutationContext(mutationContext);
            await _dbContext.SaveChangesAsync(_serviceProvider, mutationContext);
           
            payload.Success = true;
            // The flow is the same as in AddAsync but with an update node. The returned data is
            // the node's entity value after the save.
            payload.SetData(updateNode.EntityData.EntityValue);

            await _apiEventsFactory.EndSuccessfulOperationAsync(mutationContext);
        }
        catch (Exception ex)
        {
            payload.SetMutationContext(new MutationContext(baseContextData));
            OnError(ex, payload);

            await _apiEventsFactory.EndFailedOperationAsync(baseContextData, ex);
        }

        return payload;
    }

    public async Task<MutationPayload> DeleteAsync(MutationEntityArgument argument, IMiddlewareContext baseContextData)
    {
        // Populate operation information with all relevant mutation metadata
        var operationArgs = BuildOperationArgs(baseContextData, MutationActionType.Delete, argument);
        // Initialize operation tracking components for this API call
        await _apiEventsFactory.StartOperationAsync(baseContextData, operationArgs);

        ClearChangeTrackerIfNeed();
        var payload = argument.CreatePayload();
        payload.ClientMutationId = argument.ClientMutationId;

        // ReSharper disable once ConditionIsAlwaysTrueOrFalse
        var item = argument.MutationData; // ReSharper disable once ConditionIsAlwaysTrueOrFalse
        var items = argument.MutationDataList;
        try
        {
            IMutationNode deleteNode;
            // A single delete node is used when there is no list, or when the list is empty and a
            // single item is given. Otherwise each list element becomes a child of one collection
            // node, so a non-empty list takes precedence over MutationData. An empty list with no
            // single item yields a collection node with no children.
            if (items is null || (!items.Any() && item != null))
            {
                deleteNode = argument.MutationData.GetDeleteMutationNode();
            }
            else
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                deleteNode = new DeleteCollectionMutationNode(argument.MutationDataList.Select(x => x.GetDeleteMutationNode()));
            }

            baseContextData.SetMutationNode(deleteNode);

            await deleteNode.Process(_visitor, baseContextData);
            var mutationContext = new MutationContext(baseContextData);
            payload.SetMutationContext(mutationContext);
            await _dbContext.SaveChangesAsync(_serviceProvider, mutationContext);
            // Unlike add and update, no entity data is set on a delete payload.
            payload.Success = true;

            await _apiEventsFactory.EndSuccessfulOperationAsync(mutationContext);
        }
        catch (Exception ex)
        {
            payload.SetMutationContext(new MutationContext(baseContextData));
            OnError(ex, payload);

            await _apiEventsFactory.EndFailedOperationAsync(baseContextData, ex);
        }

        return payload;
    }

    /// <summary>
    /// The caller argument is filled with the calling member's name, so a failure in AddAsync is
    /// logged as "MutationManager`1.AddAsync".
    /// </summary>
    private void OnError(Exception ex, MutationPayload payload, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        _mutationErrorHandlingService.Process(ex, payload);
        _logger?.LogError(ex, $"{GetType().Name}.{caller}");
        // What the failed mutation staged is not saved by later work of the request either (e.g. a custom mutation).
        ClearChangeTrackerIfNeed();
    }

    private void ClearChangeTrackerIfNeed()
    {
        // Only an explicit false skips clearing. With null options, or an option value other than
        // false, the tracker is cleared.
        if (_graphQlOptions?.Value.IsClearChangeTracker == false) return;
        _dbContext.ChangeTracker.Clear();
    }

    private GraphQLStandardMutationEventsArgs BuildOperationArgs(IMiddlewareContext context,
        MutationActionType actionType, MutationEntityArgument argument)
    {
        // Initialize operation tracking object with basic action information
        var operationArgs = new GraphQLStandardMutationEventsArgs()
        {
            MutationType = actionType,
            // Identify the entity type being modified (from single entity or collection)
            EntityInterface = argument.MutationData?.EntityType ?? argument.MutationDataList?.FirstOrDefault()?.EntityType,
        };

        // Extract primary key values for logging and tracking specific entities; as in DeleteAsync,
        // a non-empty list is taken over a single item
        if (argument.MutationData is not null && argument.MutationDataList?.Any() != true)
        {
            // A single item gives a one-element list holding its KeyValues. When both MutationData
            // and MutationDataList are null, KeyValues is left unset.
            operationArgs.KeyValues = [argument.MutationData.KeyValues];
        }
        // Handle operations on multiple entities simultaneously
        else if (argument.MutationDataList is not null)
        {
            // This produces one KeyValues entry per list element, in list order. An empty list
            // with no single item yields an empty list.
            operationArgs.KeyValues = argument.MutationDataList.Select(x => x.KeyValues).ToList();
        }

        // Extract correlation and tracing information from the request context
        operationArgs.RequestId = context.GetRequestId();
        // Without a resolve-field context, OperationName and OperationAlias stay unset.
        var resolvedContext = context.GetResolveFieldContext();
        if (resolvedContext is not null)
        {
            // Capture the GraphQL field/operation name
            operationArgs.OperationName = resolvedContext.FieldDefinition.Name;
            // Capture the response path which may indicate alias or nested structure
            operationArgs.OperationAlias = resolvedContext.ResponsePath.FirstOrDefault().ToString();
        }

        return operationArgs;
    }
}
