/*
 * Wraps a raw extension, registers itself on it, and resolves its target entities to their GraphQL
 * entity adapters through the types registry.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
	public class GqlExtensionAdapter : GqlBaseAdapter, IGqlInterfacedTypePartAdapter, IGqlExtensionAdapter
	{
		public ExtensionAdapter Raw => (ExtensionAdapter) BaseRaw;

		[Obsolete]
		public IEnumerable<EntityBasePropertyInfo> AvailableApiProperties => Raw.ApiProperties;
		
		public IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiProperties { get; set; }
		
		public List<GqlEntityAdapter> Targets { get; set; }

		public GqlExtensionAdapter(ExtensionAdapter raw, GqlTypesRegistry registry) : base(raw)
		{
			raw.GqlExtension = this;
			// The targets are looked up once, here, so the registry must already hold an adapter
			// for each target entity. The list is a copy taken at construction.
			Targets = raw.Targets.Select(x => registry.EntityToGqlEntity[x]).ToList();
		}
	}
}
