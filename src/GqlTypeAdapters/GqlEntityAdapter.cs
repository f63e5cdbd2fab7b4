/*
 * Adapts an entity for the GraphQL schema and ties it to its base entity's adapter. It holds the
 * graph types built for it (paged and cursored connections, primary-key input and mutation
 * inputs). These are assigned after construction and read through getters, and GetConnectionGT
 * throws if the requested connection type was never assigned. Create, read, update and delete
 * permissions come from the entity's API access, which OverriddenApiAccess can replace.
 */
using System.Reflection;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Cursored;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Paged;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
	public class GqlEntityAdapter : GqlTypeWithPropertiesAdapter, IGqlEntityAdapter, IGqlEntityTypeAdapter, IGqlInterfacedTypeAdapter, IGqlInterfacedTypePartAdapter, IGqlRawTypeAndNamespace
	{
		[Obsolete]
		public override IEnumerable<EntityBasePropertyInfo> AvailableApiProperties => Entity.ApiProperties;

		[Obsolete]
		public override IEnumerable<EntityBasePropertyInfo> AvailableApiPropertiesIncludingBase => Entity.ApiPropertiesIncludingBase;

		public override IEnumerable<FTGroupInfo> FTGroupsIncludingBase => Entity.FTGroupsIncludingBase;

		[Obsolete]
		public override BasePKInfo PK => Entity.PK;

		/// <summary>
		/// Settable, unlike in component classes, where the key is always null.
		/// </summary>
		public override GqlBasePKAdapter GqlPK { get; set; }

		public override bool HasPK => Entity.HasPK;

		/// <summary>
		/// Root mutation support follows ParticipatesInMutations from the base class.
		/// </summary>
		public override bool SupportsRootMutations => ParticipatesInMutations;
		public EntityAdapter Entity => (EntityAdapter)BaseRaw;

		/// <summary>
		/// These graph types stay null until a later build step assigns them.
		/// </summary>
		public PagedConnectionType PagedConnectionGT { get; set; }
		public CursoredConnectionType CursoredConnectionGT { get; set; }

		public InputObjectGraphType PKInputGT { get; set; }

		public InputObjectGraphType CreateEntityArgumentInputGT { get; set; }
		public InputObjectGraphType UpdateEntityArgumentInputGT { get; set; }
		public InputObjectGraphType DeleteEntityArgumentInputGT { get; set; }

		public string PluralName => Entity.PluralName;

		public bool Mapped => Entity.Mapped;

		public bool Excluded => Entity.Excluded;

		public HbmClassApiAccess? OverriddenApiAccess { get; set; }

		/// <summary>
		/// When set, the override replaces the entity's access entirely; an override of Read alone
		/// makes CanModify false even if the entity allows Create.
		/// </summary>
		private HbmClassApiAccess _apiAccess => OverriddenApiAccess ?? Entity.ApiAccess;

		/// <summary>
		/// The access value is a flags combination; Read|Update gives CanRead and CanUpdate true
		/// and CanCreate false.
		/// </summary>
		public bool CanCreate => _apiAccess.HasFlag(HbmClassApiAccess.Create);

		public bool CanDelete => _apiAccess.HasFlag(HbmClassApiAccess.Delete);

		public bool CanRead => _apiAccess.HasFlag(HbmClassApiAccess.Read);

		public bool CanUpdate => _apiAccess.HasFlag(HbmClassApiAccess.Update);

		public bool CanModify => CanCreate || CanDelete || CanUpdate;
		
		/// <summary>
		/// Starts empty and is filled by callers; a HashSet ignores duplicate interfaces.
		/// </summary>
		public HashSet<InterfaceGraphType> PolymorphicManyToAnyInterfacesImplementedByWideClass = new HashSet<InterfaceGraphType>();

		public GqlEntityAdapter(EntityAdapter entity, GqlEntityAdapter gqlBase = null) : base(entity)
		{
			// Either both the raw base entity and gqlBase are set or neither is; an entity with a
			// base but no gqlBase throws. && binds tighter than ||, so the two cases are tested
			// separately.
			if(entity.BaseEntity != null && gqlBase == null || entity.BaseEntity == null && gqlBase != null)
			{
				throw new BuildSchemaException(Resources.BaseTypesMess);
			}
			BaseEntity = gqlBase;
			Entity.GqlEntity = this;
		}

		public PlatformConnectionType GetConnectionGT(ConnectionTypeEnum connectionType)
		{
			// Paged selects the paged type; every other value selects the cursored type.
			PlatformConnectionType connectionGT = connectionType == ConnectionTypeEnum.Paged ? PagedConnectionGT : (PlatformConnectionType) CursoredConnectionGT;

			if(connectionGT == null)
			{
				throw new BuildSchemaException(Resources.ConnectionTypeNotBuilt.F(Entity.Name, connectionType));
			}

			return connectionGT;
		}

		public InputObjectGraphType GetEntityDataInputGT(MutationActionType action)
		{
			switch(action)
			{
				case MutationActionType.Create:
					// CreateOrUpdate shares the update input, and Delete takes only the
					// primary-key input.
					return CreateEntityDataInputGT;
				case MutationActionType.Update:
					return UpdateEntityDataInputGT;
				case MutationActionType.CreateOrUpdate:
					return UpdateEntityDataInputGT;
				case MutationActionType.Delete:
					return PKInputGT;
				default:
					// Any action not listed throws, with the action's name as the message.
					throw new NotImplementedException(action.ToString());
			}
		}

		/// <summary>
		/// Enumerable.Cast throws InvalidCastException if a derived type is not a GqlEntityAdapter.
		/// </summary>
		public IEnumerable<GqlEntityAdapter> GetDerivedEntitiesFlat(bool includeCurrent) => GetDerivedTypesFlat(includeCurrent).Cast<GqlEntityAdapter>();

		public override Type GetOrderType(Assembly assembly) => assembly.GetType(CSNames.OrderItemClassFullName(Entity));
		public override Type GetFilterType(Assembly assembly) => assembly.GetType(CSNames.FilterClassFullName(Entity));
		public override Type GetCSInterface(Dictionary<string, Assembly> dataContextInterfaceAssemblies)
		{
			// Throws BuildSchemaException when no assembly is registered under the entity's data
			// context interface name.
			if(!dataContextInterfaceAssemblies.TryGetValue(Entity.DataContextInterface.FullName, out Assembly dataContextInterfaceAssembly))
			{
				throw new BuildSchemaException("DbContextInterface not found " + Entity.DataContextInterface.FullName);
			}

			return dataContextInterfaceAssembly.GetType(Entity.CSInterfaceFullName);
		}

		public override string ToString() => "Entity: " + Name;

	}
}
