/*
 * Wraps a metadata model in GraphQL adapters and builds a GraphQL schema from them. A Build
 * overload turns the metadata's root entities into entity adapters, flattens them with their
 * derived entities, keeps the mapped ones, and builds a registry keyed both by full name and by
 * entity; it then wraps extensions, components, enums and queries. GenerateSchema must run after
 * Build, since it throws while the entity lists are null. It creates enum, input, interface and
 * wide-class types before it adds query and mutation fields. AddCustomFields and AddPossibleType
 * read the Schema and IMutationPayload that GenerateSchema stores, so they belong after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.CustomResolving;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.SchemaBuilders;
using Briraria.Platform.GraphQL.Services.SchemaBuilders.EntityInputTypes;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Cursored;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Paged;
using Briraria.Platform.GraphQL.TypeAdapters;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.CustomResolving;
using Briraria.Platform.Storage;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
    public class GqlMetadataAdapter
    {
        /// <summary>
        /// Static, so every instance shares it: the first GenerateSchema call in the process
        /// registers the conversions and later calls skip them.
        /// </summary>
        private static bool _typeConversionsRegistered;

        /// <summary>
        /// Set only by the constructors; every other member reads from or forwards to it.
        /// </summary>
        public MetadataAdapter Metadata { get; private set; }

        /// <summary>
        /// Null until one of the Build overloads runs; GenerateSchema checks this to detect an
        /// unbuilt adapter.
        /// </summary>
        public List<GqlEntityAdapter> AllEntities { get; private set; }

        public List<GqlEntityAdapter> MappedEntities { get; private set; }

        public List<GqlEntityAdapter> RootEntities { get; private set; }

        public List<GqlExtensionAdapter> AllExtensions { get; private set; }

        public List<GqlComponentClassAdapter> AllComponentClasses { get; private set; }

        public List<GqlEnumAdapter> AllEnums { get; private set; }

        public List<GqlApiQueryAdapter> AllHqlQueryAdapters { get; private set; }

        /// <summary>
        /// Built by Build and shared by reference with the extension and query adapters and with
        /// builderArgs.
        /// </summary>
        public GqlTypesRegistry Registry { get; private set; }

        /// <summary>
        /// Replaced by a new schema on every GenerateSchema call and null before the first one.
        /// </summary>
        public BrirariaSchema Schema { get; private set; }

        /// <summary>
        /// Set at the end of GenerateSchema; AddCustomFields hands it to the custom mutation
        /// builder.
        /// </summary>
        public InterfaceGraphType IMutationPayload { get; private set; }

        /// <summary>
        /// Stores nothing itself; both the getter and the setter go straight through to Metadata.
        /// </summary>
        public Assembly ResolversAssembly
        {
            get
            {
                return Metadata.ResolversAssembly;
            }
            set
            {
                Metadata.ResolversAssembly = value;
            }
        }

        /// <summary>
        /// One pair per adapter instance, handed to the interface builder so that it has page-info
        /// types for the standard interfaces.
        /// </summary>
        private readonly CursoredPageInfoType _cursoredPageInfoGT = new CursoredPageInfoType();
        private readonly PagedPageInfoType _pagedPageInfoGT = new PagedPageInfoType();

        /// <summary>
        /// Collected before schema generation: GenerateSchema passes this list into builderArgs, so
        /// arguments added after that call are not picked up by that schema.
        /// </summary>
        private List<CustomArgumentInfo> _customArguments = new List<CustomArgumentInfo>();

        /// <summary>
        /// These three builders are replaced on each AddCustomFields call.
        /// </summary>
        private CustomQueryGTBuilder _queryBuilder;
        private CustomMutationGTBuilder _mutationBuilder;
        private CustomPayloadGTBuilder _customPayloadGTBuilder;
        /// <summary>
        /// Keyed by the full type name; filled by SetDbContextInterfaces and passed into
        /// builderArgs.
        /// </summary>
        internal Dictionary<string, Assembly> DataContextInterfaceAssemblies { get; set; }

        public GqlMetadataAdapter(MetadataAdapter metadata)
        {
            Metadata = metadata;
        }

        public GqlMetadataAdapter(string packageName, string packageVersion)
            : this(new MetadataAdapter(packageName, packageVersion))
        {
        }

        public GqlMetadataAdapter(string[] files)
            : this(new MetadataAdapter(files))
        {
        }

        /// <summary>
        /// Each registered conversion widens a short value, to int, long, short itself or
        /// BigInteger.
        /// </summary>
        private void RegisterTypeConversions()
        {
            if (!_typeConversionsRegistered)
            {
                // The flag is raised before the registrations run, so a second call never repeats
                // them.
                _typeConversionsRegistered = true;
                GraphQLExtensions.RegisterConversion<short, int>(value => value);
                GraphQLExtensions.RegisterConversion<short, long>(value => value);
                GraphQLExtensions.RegisterConversion<short, short>(value => value);
                GraphQLExtensions.RegisterConversion<short, System.Numerics.BigInteger>(value => new System.Numerics.BigInteger(value));
            }
        }

        public void LimitToNamespaces(params string[] namespaces)
        {
            Metadata.LimitToNamespaces(namespaces);
        }

        [Obsolete("Метод устарел. Функционал перенесен в AddGraphQLServices")]
        public void Build()
        {
            // This overload builds the metadata itself; the factory overload below does not, so
            // its metadata must already be built.
            Metadata.Build();

            RootEntities = Metadata.RootEntities.Select(root => new GqlEntityAdapter(root)).ToList();
            // Each root contributes its flattened list of derived entities; AllEntities is the
            // concatenation of these lists.
            AllEntities = RootEntities.SelectMany(r => r.GetDerivedEntitiesFlat(true)).ToList();
            MappedEntities = AllEntities.Where(entity => entity.Mapped).ToList();

            // ToDictionary throws ArgumentException if two entities share a full name or the same
            // entity object appears twice.
            Registry = new GqlTypesRegistry(
                AllEntities.ToDictionary(x => x.Entity.FullName, x => x),
                AllEntities.ToDictionary(x => x.Entity, x => x),
                Metadata.Registry);

            AllExtensions = Metadata.AllExtensions.Select(e => new GqlExtensionAdapter(e, Registry)).ToList();
            AllComponentClasses = Metadata.AllComponents.Select(c => new GqlComponentClassAdapter(c)).ToList();
            AllEnums = Metadata.AllEnums.Select(e => new GqlEnumAdapter(e)).ToList();
            AllHqlQueryAdapters = Metadata.HqlQueries.Select(e => new GqlApiQueryAdapter(e, Registry)).ToList();
        }

        /// <summary>
        /// Same sequence as the obsolete Build, but every adapter comes from the factory service.
        /// </summary>
        public void Build(IGqlFactoryService gqlFactoryService)
        {
            RootEntities = Metadata.RootEntities.Select(root => gqlFactoryService.CreateGqlEntityAdapter(root)).ToList();
            AllEntities = RootEntities.SelectMany(r => r.GetDerivedEntitiesFlat(true)).ToList();
            MappedEntities = AllEntities.Where(entity => entity.Mapped).ToList();

            Registry = new GqlTypesRegistry(
                AllEntities.ToDictionary(x => x.Entity.FullName, x => x),
                AllEntities.ToDictionary(x => x.Entity, x => x),
                Metadata.Registry);

            AllExtensions = Metadata.AllExtensions.Select(e => gqlFactoryService.CreateGqlExtensionAdapter(e, Registry)).ToList();
            AllComponentClasses = Metadata.AllComponents.Select(c => gqlFactoryService.CreateGqlComponentAdapter(c)).ToList();
            AllEnums = Metadata.AllEnums.Select(e => gqlFactoryService.CreateGqlEnumAdapter(e)).ToList();
            AllHqlQueryAdapters = Metadata.HqlQueries.Select(e => gqlFactoryService.CreateGqlApiQueryAdapter(e, Registry)).ToList();
        }

        public void AddCustomArgument(CustomArgumentInfo argumentInfo)
        {
            // Validation happens before the argument is added.
            argumentInfo.CheckForErrors();
            _customArguments.Add(argumentInfo);
        }

        public void AddCustomArguments(params CustomArgumentInfo[] argumentInfos)
        {
            // All arguments are checked before any is added, so if one check throws, none of the
            // batch lands in the list.
            foreach (var argInfo in argumentInfos)
            {
                argInfo.CheckForErrors();
            }

            _customArguments.AddRange(argumentInfos);
        }

        public ISchema GenerateSchema(IServiceProvider serviceProvider)
        {
            var resolverAssembly = ResolversAssembly;
            // Guards against calling GenerateSchema before Build; either list being null stops
            // generation.
            if (AllEntities == null || Metadata.AllEntities == null)
            {
                throw new BuildSchemaException(Properties.Resources.EntitiesNotBuilt);
            }

            RegisterTypeConversions();

            var schema = new BrirariaSchema(serviceProvider);
            Schema = schema;
            // One argument object is shared by every builder below, so they all write into the
            // same schema and registry.
            var builderArgs = new BaseGTBuilderArgs(schema, Registry, _customArguments, resolverAssembly, DataContextInterfaceAssemblies);

            // Enum types are created first, then input, interface and wide-class types, and only
            // after those the query and mutation fields.
            var enumBuilder = new EnumGTBuilder(builderArgs);
            foreach (var enumAdapter in AllEnums)
            {
                enumBuilder.EnsureGTType(enumAdapter);
            }


            var inputOrderItemGTBuilder = new InputOrderItemGTBuilder(builderArgs);
            var inputFilterGTBuilder = new InputFilterGTBuilder(builderArgs);
            var pkInputGTBuilder = new PKInputGTBuilder(builderArgs);

            // Components get order and filter input types only; entities in the next loop also get
            // a primary-key input type.
            foreach (var c in AllComponentClasses)
            {
                inputOrderItemGTBuilder.EnsureType(c);
                inputFilterGTBuilder.EnsureType(c);
            }

            foreach (var entity in AllEntities)
            {
                inputOrderItemGTBuilder.EnsureType(entity);
                inputFilterGTBuilder.EnsureType(entity);
                pkInputGTBuilder.EnsureType(entity);
            }

            var interfaceBuilder = new InterfaceGTBuilder(builderArgs, _cursoredPageInfoGT, _pagedPageInfoGT);
            // The standard interfaces are ensured before the per-entity, per-extension and
            // per-component interfaces.
            interfaceBuilder.EnsureStandardInterfaces();

            foreach (var entity in AllEntities)
            {
                interfaceBuilder.EnsureInterface(entity);
            }

            foreach (var extension in AllExtensions)
            {
                interfaceBuilder.EnsureInterface(extension);
            }

            foreach (var c in AllComponentClasses)
            {
                interfaceBuilder.EnsureInterface(c);
            }

            var wideClassBuilder = new WideClassGTBuilder(builderArgs);
            foreach (var entity in AllEntities)
            {
                wideClassBuilder.EnsureWideClassGT(entity);
            }

            foreach (var c in AllComponentClasses)
            {
                wideClassBuilder.EnsureWideClassGT(c);
            }


            var queryBuilder = new QueryGTBuilder(builderArgs);
            // Only mapped, readable, non-excluded entities get fields: a list, a Default
            // connection, an Edges connection and a lookup by primary key, four fields each.
            foreach (var entity in MappedEntities.Where(e => e.CanRead && !e.Excluded))
            {
                queryBuilder.AddGetEntitiesMethod(entity);
                queryBuilder.AddGetEntitiesConnectionMethod(entity, ConnectionTypeEnum.Default);
                queryBuilder.AddGetEntitiesConnectionMethod(entity, ConnectionTypeEnum.Edges);
                queryBuilder.AddGetEntityByPKMethod(entity);
            }

            // Queries get the list field and the two connection fields but no primary-key lookup.
            foreach (var query in AllHqlQueryAdapters)
            {
                queryBuilder.AddGetEntitiesMethod(query);
                queryBuilder.AddGetEntitiesConnectionMethod(query, ConnectionTypeEnum.Default);
                queryBuilder.AddGetEntitiesConnectionMethod(query, ConnectionTypeEnum.Edges);
            }

            // Registered only after every query field has been added.
            schema.RegisterType(queryBuilder.QueryGT);

            var mutationTypesBuilder = new MutationGTTypesBuilder(builderArgs);
            var mutationBuilder = new MutationGTBuilder(builderArgs);

            // Mutations are limited to mapped, modifiable, non-excluded entities; input types are
            // ensured before their fields are added.
            foreach (var adapter in MappedEntities.Where(adapter => adapter.CanModify && !adapter.Excluded))
            {
                mutationTypesBuilder.EnsureAllInputTypes(adapter);
                mutationBuilder.AddAllFields(adapter);
            }

            // The payload is ensured once, after the loop, and the resulting interface is kept for
            // AddCustomFields.
            mutationTypesBuilder.EnsurePayload();
            IMutationPayload = mutationTypesBuilder.IMutationPayload;

            return schema;
        }

        /// <summary>
        /// The class-level attribute may be null. Only public instance methods declared directly on
        /// the type are scanned, not inherited ones.
        /// </summary>
        public void AddCustomFields(Type type)
        {
            ApiClassAttribute apiClassAttribute = type.GetCustomAttribute<ApiClassAttribute>();
            var methodInfos = type.GetMethods(BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public);

            // The builders read Schema and IMutationPayload, so GenerateSchema must already have
            // run.
            _queryBuilder = new CustomQueryGTBuilder(Schema, AllEntities, ResolversAssembly);
            _mutationBuilder = new CustomMutationGTBuilder(Schema, AllEntities, IMutationPayload, ResolversAssembly);
            _customPayloadGTBuilder = new CustomPayloadGTBuilder(Schema, AllEntities, ResolversAssembly);

            foreach (var methodInfo in methodInfos)
            {
                ApiAttribute apiAttribute = methodInfo.GetCustomAttribute<ApiAttribute>();
                // Methods without ApiAttribute are skipped.
                if (apiAttribute != null)
                {
                    var methodApiInfo = new CustomResolving.MethodApiInfo(methodInfo, apiAttribute, apiClassAttribute, AllEntities, ResolversAssembly);
                    switch (apiAttribute.RequestType)
                    {
                        case RequestType.Query:
                            _queryBuilder.AddField(methodApiInfo);
                            break;
                        case RequestType.Mutation:
                            // A mutation with any parameter of a mutation-payload type goes to the
                            // custom payload builder; the rest go to the plain mutation builder.
                            if (methodInfo.GetParameters().Any(m => CustomResolving.MethodArgument.IsMutationPayloadType(m)))
                            {
                                _customPayloadGTBuilder.AddField(methodApiInfo);
                            }
                            else
                            {
                                _mutationBuilder.AddField(methodApiInfo);
                            }
                            break;
                        default:
                            // Any request type other than Query or Mutation stops the scan with an
                            // exception.
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }

        public void AddPossibleType<TInterface, TPossible>() where TPossible : class, TInterface
        {
            var possibleType = typeof(TPossible);
            var interfaceType = typeof(TInterface);

            // Matches on the CLR type's short name, not its full name; a missing match or a
            // non-interface type both lead to the exception below.
            var interfaceGt = Schema.AllTypes.FirstOrDefault(t => t.Name == interfaceType.Name) as InterfaceGraphType;
            if (interfaceGt == null)
            {
                throw new BuildSchemaException(StringExtenions.F(Properties.Resources.EntityNotFoundOrNotBuilt, interfaceType.FullName));
            }


            // The new object type takes the short name of TPossible and receives every field of
            // the interface.
            var objectGT = new ObjectGraphType<TPossible>
            {
                Name = possibleType.Name
            };

            foreach (var field in interfaceGt.Fields)
            {
                objectGT.AddField(field);
            }

            interfaceGt.AddPossibleType(objectGT);
        }

        public void SetResolversAssembly<TAnyResolversType>()
        {
            // Any type from the resolvers assembly is enough; only its assembly is kept.
            SetResolversAssembly(typeof(TAnyResolversType));
        }

        public void SetResolversAssembly(Type type)
        {
            Metadata.ResolversAssembly = type.Assembly;
        }

        public void SetDbContextInterfaces(IEnumerable<Type> dataContextType)
        {
            // Duplicate full names make ToDictionary throw, and the whole dictionary is replaced
            // on each call.
            DataContextInterfaceAssemblies = dataContextType.ToDictionary(type => type.FullName, type => type.Assembly);
        }

        public IEnumerable<Type> GetAllQueryTypes()
        {
            return Metadata.GetAllQueryTypes();
        }

        [Obsolete("Используйте расширение к коллекции IServiceCollection вместо этого метода")]
        public void AddTypesAsServices(IServiceCollection services)
        {
            // Each query type reported by the metadata is registered with a scoped lifetime.
            foreach (var t in GetAllQueryTypes())
            {
                services.AddScoped(t);
            }
        }
    }
}
