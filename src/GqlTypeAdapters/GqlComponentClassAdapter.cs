/*
 * Adapts a component class for the GraphQL schema. It has no primary key and no root mutations.
 * Its property lists that include base members are the same as its own lists. Its order, filter
 * and C# interface types are looked up by full name in the given assemblies.
 */
using System.Reflection;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PrimaryKey;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
	public class GqlComponentClassAdapter : GqlTypeWithPropertiesAdapter, IGqlComponentClassAdapter, IGqlInterfacedTypeAdapter, IGqlInterfacedTypePartAdapter
	{
		[Obsolete]
		public override IEnumerable<EntityBasePropertyInfo> AvailableApiProperties => Raw.ApiProperties;

		[Obsolete]
		public override IEnumerable<EntityBasePropertyInfo> AvailableApiPropertiesIncludingBase => AvailableApiProperties;

		public override IEnumerable<PropertyInfo.Abstractions.IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiPropertiesIncludingBase => GqlAvailableApiProperties;

		public override IEnumerable<FTGroupInfo> FTGroupsIncludingBase => Raw.FTGroupsIncludingBase;

		[Obsolete]
		public override BasePKInfo PK => null;

		public override GqlBasePKAdapter GqlPK => null;

		public override bool HasPK => false;

		public override bool SupportsRootMutations => false;

		/// <summary>
		/// The cast holds because the constructor passes a ComponentClassAdapter to the base, which
		/// stores it as BaseRaw.
		/// </summary>
		public ComponentClassAdapter Raw => (ComponentClassAdapter) BaseRaw;

		public GqlComponentClassAdapter(ComponentClassAdapter raw) : base(raw)
		{
			// Registers this adapter on the raw component so that other code can get from the raw
			// model to its GraphQL adapter.
			Raw.GqlComponentClass = this;
		}

		public override string ToString() => "Component: " + Name;

		public override Type GetOrderType(Assembly assembly) => assembly.GetType(CSNames.OrderItemClassFullName(Raw));

		public override Type GetFilterType(Assembly assembly) => assembly.GetType(CSNames.FilterClassFullName(Raw));

		/// <summary>
		/// The assembly is chosen by the full name of the component's data context interface, and a
		/// missing entry throws BuildSchemaException. Assembly.GetType returns null if the
		/// interface type is not in that assembly.
		/// </summary>
		public override Type GetCSInterface(Dictionary<string, Assembly> dataContextInterfaceAssemblies)
		{
			if(!dataContextInterfaceAssemblies.TryGetValue(Raw.DataContextInterface.FullName, out Assembly dataContextInterfaceAssembly))
			{
				throw new BuildSchemaException("DbContextInterface not found " + Raw.DataContextInterface.FullName);
			}

			return dataContextInterfaceAssembly.GetType(Raw.CSInterfaceFullName);
		}
	}
}
