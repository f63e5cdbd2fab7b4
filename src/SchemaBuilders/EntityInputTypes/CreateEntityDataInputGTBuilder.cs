/*
 * Supplies the create-mutation settings for the entity data input type builder by overriding its
 * hooks: the type name, where the built input type is stored on the adapter, which properties and
 * key fields are included, nullability flags and the type description. Each constructor stores one
 * pair of callbacks for building nested data-container input types, one for entity properties and
 * one for many-to-any properties. Because each constructor fills only its own pair, the other pair
 * of hooks returns null.
 */
using System;
using System.Linq;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders.EntityInputTypes
{
	public class CreateEntityDataInputGTBuilder : EntityDataInputGTBuilder
	{
		/// <summary>
		/// Set only by the obsolete constructor; stays null when the adapter-based constructor is
		/// used.
		/// </summary>
		[Obsolete]
		private Func<GqlEntityAdapter, EntityBasePropertyInfo, InputObjectGraphType> _ensureCreateEntityDataContainerInputType;
		[Obsolete]
		private Func<EntityManyToAnyInfo, InputObjectGraphType> _ensureCreatePolymorphicEntitiesDataContainerInputType;
		/// <summary>
		/// Set only by the adapter-based constructor; stays null when the obsolete constructor is
		/// used.
		/// </summary>
		private Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType> _ensureCreateEntityDataContainerGqlInputType;
		private Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType> _ensureCreatePolymorphicEntitiesDataContainerGqlInputType;

		protected override Func<GqlTypeWithPropertiesAdapter, bool> GenerateIfNoPK
		{
			get
			{
				// Returns false for entity adapters and true for component adapters.
				return (type) => Get<bool>(type, entity => false, component => true);
			}
		}

		protected override Func<GqlTypeWithPropertiesAdapter, string> GetDataInputGTName
		{
			get
			{
				return type => GqlRules.CreateEntityDataInputTypeName(type);
			}
		}
		protected override Func<GqlTypeWithPropertiesAdapter, InputObjectGraphType> GetResultGTFunction
		{
			get
			{
				// Reads the create input type cached on the adapter; paired with the setter below
				// so the type is stored on the same property it is read from.
				return type => type.CreateEntityDataInputGT;
			}
		}
		protected override Action<GqlTypeWithPropertiesAdapter, InputObjectGraphType> SetResultGTFunction
		{
			get
			{
				return (type, graphtype) => type.CreateEntityDataInputGT = graphtype;
			}
		}
		[Obsolete]
		protected override Func<GqlEntityAdapter,  EntityBasePropertyInfo,  InputObjectGraphType> EnsureDataContainerInputTypeFunction
		{
			get
			{
				return _ensureCreateEntityDataContainerInputType;
			}
		}
		[Obsolete]
		protected override Func<EntityManyToAnyInfo, InputObjectGraphType> EnsurePolymorphicDataContainerInputTypeFunction
		{
			get
			{
				return _ensureCreatePolymorphicEntitiesDataContainerInputType;
			}
		}

		protected override Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType> EnsureDataContainerGqlInputTypeFunction
		{
			get
			{
				return _ensureCreateEntityDataContainerGqlInputType;
			}
		}
		protected override Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType> EnsurePolymorphicDataContainerGqlInputTypeFunction
		{
			get
			{
				return _ensureCreatePolymorphicEntitiesDataContainerGqlInputType;
			}
		}

		protected override Func<GqlTypeWithPropertiesAdapter, bool> MakePropertiesNullable
		{
			get
			{
				// Both branches return false, so neither entities nor components get their
				// properties made nullable here.
				return (type) => Get<bool>(type, entity => false, component => false);
			}
		}
		/// <summary>
		/// Key fields are not forced to non-null in the create input type.
		/// </summary>
		protected override bool MakePKNotNull
		{
			get
			{
				return false;
			}
		}
		[Obsolete]
		protected override bool AvailableProperty(EntityBasePropertyInfo basePropertyInfo)
		{
			// Only properties marked as creatable are included in the create input type.
			return basePropertyInfo.FieldIsCreating;
		}
		protected override bool AvailableProperty(IGqlBasePropertyAdapter<EntityBasePropertyInfo> basePropertyInfo)
		{
			return basePropertyInfo.FieldIsCreating;
		}

		/// <summary>
		/// Entities get a mutation description built for the Create action; components fall back to
		/// their localized type name.
		/// </summary>
		protected override Func<GqlTypeWithPropertiesAdapter, string> GetTypeDescription => (type) => Get<string>(type,
				entity => Descriptions.EntityDataForMutation_Description(GetResourceManager(entity), entity, Briraria.Platform.GraphQL.Mutations.MutationActionType.Create), 
				component => component.GetGqlTypeLocalizedName(GetResourceManager(component), true));

		protected override void AddPKFieldsToGT(GqlEntityAdapter entity, ComplexGraphType<object> entityGT, bool? isPKNullable = null)
		{
			// A key property is kept when it can be created or changed, so a key that can do
			// neither is left out of the create input.
			var propertiesToAdd = entity.GqlPK.Properties.Where(p => p.CanCreate || p.CanChange);
			foreach (var property in propertiesToAdd)
			{
				// isPKNullable is passed through unchanged, so with the default of null the
				// AddField overload decides the field's nullability.
				entityGT.AddField(property, isPKNullable).AddDescription(GetResourceManager(entity), entity, property);
			}
		}

		[Obsolete]
		public CreateEntityDataInputGTBuilder(BaseGTBuilderArgs args,
			Func<GqlEntityAdapter, EntityBasePropertyInfo, InputObjectGraphType> ensureCreateEntityDataContainerInputType,
			Func<EntityManyToAnyInfo, InputObjectGraphType> ensureCreatePolymorphicEntitiesDataContainerInputType) : base(args)
		{
			_ensureCreateEntityDataContainerInputType = ensureCreateEntityDataContainerInputType;
			_ensureCreatePolymorphicEntitiesDataContainerInputType = ensureCreatePolymorphicEntitiesDataContainerInputType;
		}

		/// <summary>
		/// Stores the adapter-based callbacks that the non-obsolete Ensure hooks return.
		/// </summary>
		public CreateEntityDataInputGTBuilder(BaseGTBuilderArgs args,
			Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType> ensureCreateEntityDataContainerGqlInputType,
			Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType> ensureCreatePolymorphicEntitiesDataContainerGqlInputType) : base(args)
		{
			_ensureCreateEntityDataContainerGqlInputType = ensureCreateEntityDataContainerGqlInputType;
			_ensureCreatePolymorphicEntitiesDataContainerGqlInputType = ensureCreatePolymorphicEntitiesDataContainerGqlInputType;
		}
	}
}
