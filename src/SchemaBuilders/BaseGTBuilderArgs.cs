/*
 * Carries the shared inputs of a schema build into BaseGTBuilder and resolves the resource manager
 * for each adapter. The data context interface name is built from the adapter's namespace and
 * source name. It selects an assembly from DataContextInterfaceAssemblies, and the resource type
 * is loaded from that assembly. Results are cached per interface name and resource type.
 */
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using System.Reflection;
using System.Resources;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    public class BaseGTBuilderArgs
    {
        public BrirariaSchema Schema { get; set; }
        public GqlTypesRegistry Registry { get; set; }
        public List<CustomArgumentInfo> AllCustomArguments { get; set; }
        public Assembly ResolversAssembly { get; }
        public Dictionary<string, Assembly> DataContextInterfaceAssemblies { get; set; }

        /// <summary>
        /// A null entry records that the resource type was not found, so later calls return null
        /// without reflection. A missing assembly is not cached.
        /// </summary>
        private readonly Dictionary<(string, string), ResourceManager> _resourceManagers = new();

        public BaseGTBuilderArgs(BrirariaSchema schema, GqlTypesRegistry registry, List<CustomArgumentInfo> allCustomArguments, Assembly resolversAssembly, Dictionary<string, Assembly> dataContextInterfaceAssemblies)
        {
            Schema = schema;
            Registry = registry;
            AllCustomArguments = allCustomArguments;
            ResolversAssembly = resolversAssembly;
            DataContextInterfaceAssemblies = dataContextInterfaceAssemblies;
        }

        public ResourceManager GetResourceManager(GqlBaseAdapter gqlBaseAdapter)
        {
            // Namespace "Shop.Api" with source name "Orders" gives "Shop.Api.IOrders".
            var dataContextFullName = $"{gqlBaseAdapter.BaseRaw.Namespace}.I{gqlBaseAdapter.BaseRaw.DataContextSourceName}";
            if (_resourceManagers.TryGetValue((dataContextFullName, gqlBaseAdapter.BaseRaw.ResourceType), out var resManager))
            {
                return resManager;
            }

            if (!DataContextInterfaceAssemblies.TryGetValue(dataContextFullName, out var assembly))
            {
                return null;
            }

            var apiResourceType = assembly.GetType(gqlBaseAdapter.BaseRaw.ResourceType);
            if (apiResourceType == null)
            {
                _resourceManagers.Add((dataContextFullName, gqlBaseAdapter.BaseRaw.ResourceType), null);
                return null;
            }

            resManager = new ResourceManager(apiResourceType);
            _resourceManagers.Add((dataContextFullName, gqlBaseAdapter.BaseRaw.ResourceType), resManager);
            return resManager;
        }
    }
}
