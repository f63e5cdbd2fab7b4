/*
 * Ties a loader context to each GraphQL execution. A context is created before execution if none
 * is set, and its queued loaders are dispatched before each awaited step. The context is cleared
 * afterwards, and the AsyncLocal accessor keeps each request on its own context.
 */
using Briraria.Platform.GraphQL.Services.DataLoaders.Configuration;
using GraphQL;
using GraphQL.Execution;
using GraphQL.Validation;

namespace Briraria.Platform.GraphQL.Services.DataLoaders;

public class PlatformDataLoaderDocumentListener : IDocumentExecutionListener
{
	private readonly IPlatformDataLoaderContextAccessor _accessor;
	private readonly GlobalDataLoadersRegistry _globalRegistry;
	private readonly DataLoadersSettings? _globalConfig;

	public PlatformDataLoaderDocumentListener(IPlatformDataLoaderContextAccessor accessor,
		GlobalDataLoadersRegistry globalRegistry,
		DataLoadersSettings? globalConfig = null)
	{
		_accessor = accessor;
		_globalRegistry = globalRegistry;
		_globalConfig = globalConfig;
	}
	/// <inheritdoc />
	public Task AfterValidationAsync(IExecutionContext context, IValidationResult validationResult)
		=> Task.CompletedTask;

	/// <inheritdoc />
	public Task BeforeExecutionAsync(IExecutionContext context)
	{
		// An existing context is kept, so loaders a caller registered earlier stay queued.
		if (_accessor.Context == null)
			_accessor.Context = new PlatformDataLoaderContext(_globalRegistry, _globalConfig);

		return Task.CompletedTask;
	}
	/// <inheritdoc />
	public Task BeforeExecutionAwaitedAsync(IExecutionContext context)
		=> Task.CompletedTask;

	/// <inheritdoc />
	public Task BeforeExecutionStepAwaitedAsync(IExecutionContext context)
		=> _accessor.Context!.DispatchAllAsync(context.CancellationToken);

	/// <inheritdoc />
	public Task AfterExecutionAsync(IExecutionContext context)
	{
		// Clearing the context stops later work on the same async flow from reusing this request's
		// loaders.
		_accessor.Context = null;

		return Task.CompletedTask;
	}
}
