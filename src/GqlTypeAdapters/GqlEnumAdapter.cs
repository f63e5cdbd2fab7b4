/*
 * Wraps a raw enum, registers itself on it, and finds the enum's CLR type in the assembly for its
 * data context interface.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
	public class GqlEnumAdapter : GqlBaseAdapter, IGqlEnumAdapter
	{
		public EnumAdapter Raw => (EnumAdapter) BaseRaw;
		/// <summary>
		/// Assigned after construction; null until then.
		/// </summary>
		public Type EnumGT { get; set; }
		public Type BaseEnum { get; set; }
		public bool IsFlags => Raw.IsFlags;

		public GqlEnumAdapter(EnumAdapter enumAdapter) : base(enumAdapter)
		{
			Raw.GqlEnum = this;
		}

		public Type GetEnumType(Dictionary<string, Assembly> dataContextInterfaceAssemblies)
		{
			// Unlike the entity and component adapters, the lookup key is built from the enum's
			// namespace and the interface name derived from its data source name.
			string assemblyName = Raw.Namespace + "." + CSNames.GetCSInterfaceName(Raw.DataContextSourceName);
			if(!dataContextInterfaceAssemblies.TryGetValue(assemblyName, out Assembly dataContextInterfaceAssembly))
			{
				throw new BuildSchemaException("DbContextInterface not found " + assemblyName);
			}

			return dataContextInterfaceAssembly.GetType(Raw.FullName);
		}
	}
}
