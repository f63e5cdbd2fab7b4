using GraphQL.Execution;
using ExecutionContext = GraphQL.Execution.ExecutionContext;

namespace Briraria.Platform.GraphQL.Services.DataLoaders;

/// <summary>
/// Query execution that runs the step hook of <see cref="PlatformDataLoaderDocumentListener"/>, which GraphQL.NET 8
/// no longer calls, before it waits for the result of a data loader: so the loaders of the request are dispatched by
/// <see cref="PlatformDataLoaderContext.DispatchAllAsync"/>, global ones after their waiting time.
/// </summary>
public class PlatformDataLoaderParallelExecutionStrategy : ParallelExecutionStrategy
{
	protected override async Task CompleteDataLoaderNodeAsync(ExecutionContext context, ExecutionNode node)
	{
		foreach (var listener in context.Listeners.OfType<PlatformDataLoaderDocumentListener>())
			await listener.BeforeExecutionStepAwaitedAsync(context);
		await base.CompleteDataLoaderNodeAsync(context, node);
	}
}

/// <summary>
/// Mutation execution with the same step hook as <see cref="PlatformDataLoaderParallelExecutionStrategy"/>.
/// </summary>
public class PlatformDataLoaderSerialExecutionStrategy : SerialExecutionStrategy
{
	protected override async Task CompleteDataLoaderNodeAsync(ExecutionContext context, ExecutionNode node)
	{
		foreach (var listener in context.Listeners.OfType<PlatformDataLoaderDocumentListener>())
			await listener.BeforeExecutionStepAwaitedAsync(context);
		await base.CompleteDataLoaderNodeAsync(context, node);
	}
}
