/*
 * Exposes a query as a GraphQL entity type by wrapping an HqlQueryAdapter and reusing the GraphQL
 * entity adapter registered for the query's base entity. The constructor resolves that entity
 * adapter once from the registry. After that, the property lists, full-text groups, filter and
 * order types, C# interface and both connection types are forwarded to it. Arguments and the
 * plural name come from the wrapped query adapter. The type reports no primary key and no root
 * mutations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Cursored;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Paged;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters;

public class GqlApiQueryAdapter : GqlTypeWithPropertiesAdapter, IGqlEntityTypeAdapter
{
	/// <summary>
	/// Hides the base QueryAdapter and reads the wrapped adapter back as HqlQueryAdapter, the type
	/// the constructor hands to the base; the cast throws if BaseRaw holds anything else.
	/// </summary>
	private new HqlQueryAdapter QueryAdapter => (HqlQueryAdapter)BaseRaw;
	public IEnumerable<ValueTuple<string, Type>> Arguments => QueryAdapter.Arguments;

	private readonly GqlEntityAdapter _gqlEntityAdapter;

	public GqlEntityAdapter GqlEntityAdapter
		=> _gqlEntityAdapter;

	public PagedConnectionType PagedConnectionGT
	{
		get => _gqlEntityAdapter.PagedConnectionGT;
		// Assignments are ignored: the getter always returns the entity adapter's connection type,
		// so the connection type stays shared with that adapter.
		set { }
	}

	public CursoredConnectionType CursoredConnectionGT
	{
		get => _gqlEntityAdapter.CursoredConnectionGT;
		set { }
	}

	public string PluralName
		=> QueryAdapter.PluralName;


	/// <summary>
	/// Both forms of the primary key are null, which is why HasPK stays false.
	/// </summary>
	public override GqlBasePKAdapter? GqlPK => null;

	[Obsolete]
	public override BasePKInfo? PK => null;
	public override bool HasPK => false;

	public override bool SupportsRootMutations
		=> false;

	[Obsolete]
	public override IEnumerable<EntityBasePropertyInfo> AvailableApiProperties
	{
		get => _gqlEntityAdapter.AvailableApiProperties;
	}

	public override IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiProperties
	{
		get => _gqlEntityAdapter.GqlAvailableApiProperties;
	}

	[Obsolete]
	public override IEnumerable<EntityBasePropertyInfo> AvailableApiPropertiesIncludingBase
	{
		get => _gqlEntityAdapter.AvailableApiPropertiesIncludingBase;
	}

	public override IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiPropertiesIncludingBase
	{
		get => _gqlEntityAdapter.GqlAvailableApiPropertiesIncludingBase;
	}

	public override IEnumerable<FTGroupInfo> FTGroupsIncludingBase
	{
		get => _gqlEntityAdapter.FTGroupsIncludingBase;
	}

	public GqlApiQueryAdapter(HqlQueryAdapter hqlQueryAdapter, GqlTypesRegistry registry) : base(hqlQueryAdapter)
	{
		// The base entity adapter must already be mapped in the registry, because every forwarding
		// member relies on this single lookup.
		_gqlEntityAdapter = registry.EntityToGqlEntity[hqlQueryAdapter.BaseEntityAdapter];
	}

	public override Type GetFilterType(Assembly assembly)
	{
		return _gqlEntityAdapter.GetFilterType(assembly);
	}

	public override Type GetOrderType(Assembly assembly)
	{
		return _gqlEntityAdapter.GetOrderType(assembly);
	}

	public override Type GetCSInterface(Dictionary<string, Assembly> dataContextInterfaceAssemblies)
	{
		return _gqlEntityAdapter.GetCSInterface(dataContextInterfaceAssemblies);
	}
}
