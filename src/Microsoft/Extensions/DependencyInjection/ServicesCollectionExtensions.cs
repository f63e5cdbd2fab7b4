using Briraria.Platform.GraphQL.Services;
using Briraria.Platform.GraphQL.Services.Configuration;
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.CustomResolving;
using Briraria.Platform.GraphQL.Services.DataLoaders;
using Briraria.Platform.GraphQL.Services.DataLoaders.Configuration;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.GraphQL.Services.Types.Providers;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.Logging;
using Briraria.Platform.Storage.FullText;
using GraphQL;
using GraphQL.Execution;
using GraphQL.Types;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Stubs.FullText;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection;

public static class ServicesCollectionExtensions
{
	public static void AddDataLoadersConfiguration(this IServiceCollection services, IConfiguration configuration, string sectionName)
	{
		// The section is read once at registration. The singleton does not see later configuration
		// changes.
		var option = configuration.GetSection(sectionName).Get<DataLoadersOption>() ?? new DataLoadersOption();

		services.AddSingleton<DataLoadersSettings>(
			svcProvider =>
			{
				return new DataLoadersSettings(option);
			});
	}

	/// <summary>
	/// Reads the model's mapping files and registers the schema built from them with everything its resolvers take.
	/// </summary>
	/// <param name="mappingFiles">The mapping files of the model.</param>
	/// <param name="resolversType">Any type of the assembly that holds the model's resolvers, filters and order items.</param>
	/// <param name="dbContextTypes">The model's data contexts; each data-context interface they implement is served by them.</param>
	/// <param name="apiTypes">The [ApiClass] types whose [Api] methods become fields.</param>
	/// <param name="customArguments">The custom arguments of fields.</param>
	/// <param name="fullText">Asks for full-text search with these batch sizes: the search stand-in (stubs/FullText)
	/// answers the full-text filters from the model's full-text fields.</param>
	public static void AddGraphQLServices(this IServiceCollection services, string[] mappingFiles, Type resolversType,
		Type[] dbContextTypes, Type[]? apiTypes = null, IEnumerable<CustomArgumentInfo>? customArguments = null,
		FullTextOption? fullText = null)
	{
		var metadata = new MetadataAdapter(mappingFiles);
		metadata.Build();
		var gqlMetadata = new GqlMetadataAdapter(metadata);
		gqlMetadata.SetResolversAssembly(resolversType);
		var servicesInfo = new NecessaryServicesInfo { DbContextImplementedTypes = dbContextTypes };
		gqlMetadata.SetDbContextInterfaces(servicesInfo.DbContextInterfaces);
		gqlMetadata.AddCustomArguments(customArguments);

		foreach (var dbContextInterface in servicesInfo.DbContextInterfaces)
		{
			var dbContextType = dbContextTypes.First(dbContextInterface.IsAssignableFrom);
			services.AddScoped(dbContextInterface, sp => sp.GetRequiredService(dbContextType));
			services.AddScoped(typeof(IMutationManager<>).MakeGenericType(dbContextInterface),
				typeof(MutationManager<>).MakeGenericType(dbContextInterface));
			services.AddScoped(typeof(MutationVisitor<>).MakeGenericType(dbContextInterface));
		}

		foreach (var type in gqlMetadata.GetAllQueryTypes().Concat(apiTypes ?? []))
			services.AddScoped(type);

		services.AddSingleton<ISchema>(sp =>
		{
			gqlMetadata.Build(sp.GetRequiredService<IGqlFactoryService>());
			var schema = gqlMetadata.GenerateSchema(sp);
			gqlMetadata.AddCustomFields(apiTypes is null ? null : [new CustomApiSource(apiTypes)]);
			return schema;
		});
		services.AddSingleton<IGqlFactoryService, GqlFactoryDefaultService>();
		services.AddSingleton<IGraphTypeMappingProvider, GraphTypeMappingProvider>();
		// The schema creates these graph types by their type.
		foreach (var graphType in typeof(BrirariaSchema).Assembly.GetTypes()
			         .Where(type => type is { IsClass: true, IsAbstract: false } && type.IsAssignableTo(typeof(IGraphType))))
			services.TryAddTransient(graphType);
		services.AddOptions<TimeLoggerOptions>().Configure<IServiceProvider>((options, sp) =>
			sp.GetService<IConfiguration>()?.GetSection("Briraria:TimeLoggerOptions").Bind(options));
#pragma warning disable CS0618
		services.AddSingleton(typeof(ITimeLogger<>), typeof(TimeLogger<>));
#pragma warning restore CS0618

		services.AddSingleton<IPlatformDataLoaderContextAccessor, PlatformDataLoaderContextAccessor>();
		services.AddSingleton<GlobalDataLoadersRegistry>();
		services.AddSingleton<IDocumentExecutionListener, PlatformDataLoaderDocumentListener>();

		services.AddOptions<GraphQLOptions>();
		services.AddSingleton<IGraphQlMutationErrorHandlingService>(sp => sp.GetRequiredService<IOptions<GraphQLOptions>>().Value.IsOldMutationErrorHandling
			? new OldGraphQlExceptionHandlingService() : new DefaultGraphQlExceptionHandlingService());
		services.AddScoped<GraphQLStandardMutationEventsFactory>();
		services.AddScoped<GraphQLCustomMutationEventsFactory>();
		services.AddSingleton<IMutationInputToHandleSourceDeserializer, ClientHandleMutationInputToHandleSourceDeserializer>();

		if (fullText != null)
		{
			services.AddSingleton(fullText);
			services.AddScoped<IIndexedSearchService>(sp => new LuceneIndexedSearchService(metadata, sp));
		}

		services.AddLogging();
		services.AddGraphQL(builder => builder.AddSystemTextJson()
			.AddExecutionStrategy<PlatformDataLoaderParallelExecutionStrategy>(GraphQLParser.AST.OperationType.Query)
			.AddExecutionStrategy<PlatformDataLoaderSerialExecutionStrategy>(GraphQLParser.AST.OperationType.Mutation));
	}

	/// <summary>
	/// Errors show their message to the client only for business logic and client errors.
	/// </summary>
	public static void AddDefaultGraphQLErrorInfoProvider(this IServiceCollection services)
	{
		services.AddOptions<ErrorInfoProviderOptions>();
		services.AddSingleton<IErrorInfoProvider, DefaultErrorInfoProvider>();
	}
}
