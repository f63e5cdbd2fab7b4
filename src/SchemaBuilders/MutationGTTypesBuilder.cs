/*
 * Builds the GraphQL schema types for entity mutations. For each entity it makes argument input
 * types for create, update and delete, and payload object types that share the IMutationPayload
 * interface. It also builds the nested data container input types that let a relation field
 * create, attach, update or delete linked records. EnsureAllInputTypes is the per-entity entry
 * point: it first makes sure the shared interface exists, then has the two helper builders build
 * the entity data inputs, then builds arguments and payloads. The helper builders receive this
 * class's container methods as callbacks, so building one entity's data input can lead back here
 * for its relation fields and on to linked entities.
 */
#nullable disable
using System.Linq;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.SchemaBuilders.EntityInputTypes;
using Briraria.Platform.GraphQL.Services.Types;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    /// <summary>
    /// Generates input and payload types for GraphQL mutations:
    ///   <br/>Mutation types: Create, Mutate, Delete
    ///   <br/>Input types: mutation arguments and input objects
    ///   <br/>Payload types.
    /// </summary>
    public class MutationGTTypesBuilder : BaseGTBuilder
    {
        /// <summary>
        /// Builds per-entity data input types; the constructor hands it the create container
        /// callbacks so relation properties can obtain their container types.
        /// </summary>
        private CreateEntityDataInputGTBuilder _createEntityInputGTBuilder;
        /// <summary>
        /// Counterpart of the create builder, given the mutate container callbacks; its data input
        /// types are also used for Attach and Update fields inside containers.
        /// </summary>
        private UpdateEntityDataInputGTBuilder _updateEntityInputGTBuilder;
        /// <summary>
        /// Shared interface for all payload types; it must be set by EnsurePayload before any
        /// payload method runs, because each payload calls AddResolvedInterface with it.
        /// </summary>
        public InterfaceGraphType IMutationPayload { get; set; }

        public MutationGTTypesBuilder(BaseGTBuilderArgs args) : base(args)
        {
            // The method groups are passed as delegates: one for single-entity containers and one
            // for many-to-any properties.
            _createEntityInputGTBuilder = new CreateEntityDataInputGTBuilder(
                args,
                EnsureCreateEntityDataContainerInputType,
                EnsureCreatePolymorphicEntitiesDataContainerInputType);
            _updateEntityInputGTBuilder = new UpdateEntityDataInputGTBuilder(
                args,
                EnsureMutateEntityDataContainerInputType,
                EnsureMutatePolymorphicEntitiesDataContainerInputType);
        }

        #region IMutationPayload
        /// <summary>
        /// Gives the interface the same common fields that AddIMutationPayloadFields adds to each
        /// payload, so the payloads match it, then registers it with the schema.
        /// </summary>
        private InterfaceGraphType CreateIMutationPayload()
        {
            var gt = new InterfaceGraphType
            {
                Name = "IMutationPayload"
            };
            AddIMutationPayloadFields(gt);
            Schema.RegisterType(gt);
            return gt;
        }
        #endregion

        private void AddFieldToContainer(
            InputObjectGraphType containerInput,
            GqlEntityAdapter entity,
            MutationActionType action)
        {
            // The field is typed with the entity's data input for this action, and its name
            // depends on both entity and action, so each entity/action pair yields a separate
            // field.
            containerInput.AddField(
                entity.GetEntityDataInputGT(action),
                GqlFieldNames.InputContainer_EntityData(entity, action),
                Descriptions.EntityDataForMutation_Description(GetResourceManager(entity), entity, action));
        }

        #region Data Containers
        /// <summary>
        /// Returns the container a relation property uses when creating its owner. Returns null for
        /// entities without root mutations. The name lookup runs before the FieldIsCreating check,
        /// so an already built container is returned even for a property whose FieldIsCreating is
        /// false.
        /// </summary>
        private InputObjectGraphType EnsureCreateEntityDataContainerInputType(GqlEntityAdapter entity, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propertyInfo)
        {
            if (!entity.SupportsRootMutations)
            {
                return null;
            }

            var name = GqlRules.CreateEntityDataContainerInputTypeName(entity, propertyInfo.BasePropertyInfo);
            if (TryGetInputGT(name, out var containerInput))
            {
                return containerInput;
            }

            if (!propertyInfo.FieldIsCreating)
            {
                return null;
            }

            containerInput = new InputObjectGraphType
            {
                Name = name,
                Description = Properties.Resources.CreationContainer.F(entity.Name),
            };
            // The type is registered before its fields are added; the EnsureType calls in the loop
            // can lead back into the container callbacks.
            Schema.RegisterType(containerInput);

            // Covers the entity and every derived entity, keeping those that can be modified or
            // read. For example, a modifiable base A with a read-only derived B and a derived C
            // that allows neither yields A and B.
            var actualSubitems = entity.GetDerivedEntitiesFlat(includeCurrent: true)
                .Where(adapter => adapter.CanModify || adapter.CanRead)
                .ToArray();
            foreach (var subentity in actualSubitems)
            {
                // A Create field needs both the property's permission to create links and a
                // modifiable subentity.
                if (propertyInfo.CanCreateLinkToCreateContainer && subentity.CanModify)
                {
                    _createEntityInputGTBuilder.EnsureType(subentity);
                    AddFieldToContainer(containerInput, subentity, MutationActionType.Create);
                }

                if (propertyInfo.CanAttachLinkToCreateContainer)
                {
                    // Attach fields use the update data input type. A read-only subentity
                    // qualifies only when the property is many-to-one.
                    if (subentity.CanModify || (subentity.CanRead && propertyInfo is GqlManyToOnePropertyAdapter))
                    {
                        _updateEntityInputGTBuilder.EnsureType(subentity);
                        AddFieldToContainer(containerInput, subentity, MutationActionType.Attach);
                    }
                }
            }

            return containerInput;
        }

        /// <summary>
        /// Works like the create container, but is gated by FieldIsUpdating and only considers
        /// modifiable subentities. When the entity has no PK, the container is still registered and
        /// returned, but it gets no fields.
        /// </summary>
        private InputObjectGraphType EnsureMutateEntityDataContainerInputType(GqlEntityAdapter entity, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propertyInfo)
        {
            if (!entity.SupportsRootMutations)
            {
                return null;
            }

            var name = GqlRules.MutateEntityDataContainerInputTypeName(entity, propertyInfo.BasePropertyInfo);
            if (TryGetInputGT(name, out var containerInput))
            {
                return containerInput;
            }

            if (!propertyInfo.FieldIsUpdating)
            {
                return null;
            }

            containerInput = new InputObjectGraphType
            {
                Name = name,
                Description = Properties.Resources.MutationContainer.F(entity.Name),
            };
            Schema.RegisterType(containerInput);

            if (entity.HasPK)
            {
                // The Delete field is added once, for the entity itself, not once per derived
                // entity.
                if (propertyInfo.CanDeleteLink)
                {
                    containerInput.AddField(
                        entity.GetEntityDataInputGT(MutationActionType.Delete),
                        GqlFieldNames.InputContainer_EntityData(entity, MutationActionType.Delete),
                        Descriptions.EntityDataForMutation_Description(GetResourceManager(entity), entity, MutationActionType.Delete));
                }

                foreach (var subentity in entity.GetDerivedEntitiesFlat(includeCurrent: true)
                    .Where(adapter => adapter.CanModify))
                {
                    if (propertyInfo.CanCreateLinkToMutateContainer)
                    {
                        _createEntityInputGTBuilder.EnsureType(subentity);
                        AddFieldToContainer(containerInput, subentity, MutationActionType.Create);
                    }

                    // Both Attach and Update are built from the update builder's data input type;
                    // they differ only in the action that names the field.
                    if (propertyInfo.CanAttachLinkToMutateContainer)
                    {
                        _updateEntityInputGTBuilder.EnsureType(subentity);
                        AddFieldToContainer(containerInput, subentity, MutationActionType.Attach);
                    }

                    if (propertyInfo.CanUpdateLink)
                    {
                        _updateEntityInputGTBuilder.EnsureType(subentity);
                        AddFieldToContainer(containerInput, subentity, MutationActionType.Update);
                    }
                }
            }


            return containerInput;
        }

        /// <summary>
        /// A many-to-any property links several entity types. One container gets a field per linked
        /// entity, and each field is typed with that entity's own create or mutate container.
        /// Linked entities whose container comes back null are skipped, so the container can end up
        /// with no fields.
        /// </summary>
        private InputObjectGraphType EnsurePolymorphicEntitiesDataContainerInputType(GqlManyToAnyPropertyAdapter propertyInfo, bool isCreation)
        {
            // Create one container type per entity
            var linkedEntities = propertyInfo.LinkedEntitiesWithMutationSupport.AsGqlEntities().SortedDistinct().ToList();

            string name;
            if (isCreation)
            {
                name = GqlRules.CreatePolymorphicDataContainerInputTypeName(propertyInfo.BasePropertyInfo);
            }
            else
            {
                name = GqlRules.MutatePolymorphicDataContainerInputTypeName(propertyInfo.BasePropertyInfo);
            }
            InputObjectGraphType gt;
            // Polymorphic containers are cached in the registry by name rather than looked up as
            // schema input types.
            if (Registry.NameToPolymorphicDataContainerInput.ContainsKey(name))
            {
                gt = Registry.NameToPolymorphicDataContainerInput[name];
            }
            else
            {
                gt = new BrirariaInputObjectGraphType()
                {
                    Name = name
                };

                // The description lists the linked entity names joined by commas, for example
                // "Order, Invoice".
                var entitiesString = string.Join(", ", linkedEntities.Select(e => e.Name));
                if (isCreation)
                {
                    gt.Description = Properties.Resources.PolymorphicCreationContainer.F(entitiesString);
                }
                else
                {
                    gt.Description = Properties.Resources.PolymorphicMutationContainer.F(entitiesString);
                }

                foreach (var entity in linkedEntities)
                {
                    InputObjectGraphType itemGt;
                    if (isCreation)
                    {
                        itemGt = EnsureCreateEntityDataContainerInputType(entity, propertyInfo);
                    }
                    else
                    {
                        itemGt = EnsureMutateEntityDataContainerInputType(entity, propertyInfo);
                    }
                    if (itemGt != null)
                    {
                        // The field name is derived from the entity name, so two linked entities
                        // with the same name would map to one field name.
                        gt.AddField(itemGt, GqlRules.ToGqlFieldName(entity.Name));
                    }

                }

                // The registry is checked again because the nested Ensure calls above can re-enter
                // this method for the same name and store a type first. In that case the stored
                // type is used and the newly built one is dropped.
                if (Registry.NameToPolymorphicDataContainerInput.ContainsKey(name))
                {
                    gt = Registry.NameToPolymorphicDataContainerInput[name];
                }
                else
                {
                    Registry.NameToPolymorphicDataContainerInput[name] = gt;
                }
            }

            // RegisterType runs on every call, whether the type came from the cache or was just
            // built.
            Schema.RegisterType(gt);
            return gt;
        }

        /// <summary>
        /// Wrapper that fits the single-argument callback shape the create builder expects.
        /// </summary>
        private InputObjectGraphType EnsureCreatePolymorphicEntitiesDataContainerInputType(GqlManyToAnyPropertyAdapter propertyInfo)
        {
            return EnsurePolymorphicEntitiesDataContainerInputType(propertyInfo, isCreation: true);
        }

        /// <summary>
        /// Same wrapper for the update builder, selecting the mutate container.
        /// </summary>
        private InputObjectGraphType EnsureMutatePolymorphicEntitiesDataContainerInputType(GqlManyToAnyPropertyAdapter propertyInfo)
        {
            return EnsurePolymorphicEntitiesDataContainerInputType(propertyInfo, isCreation: false);
        }
        #endregion

        #region Arguments
        /// <summary>
        /// The type is stored on the adapter before its fields are filled; that property is the
        /// built marker checked at the top.
        /// </summary>
        private void EnsureCreateEntityArgumentInputType(GqlEntityAdapter entity)
        {
            // Has already been built
            if (entity.CreateEntityArgumentInputGT != null)
            {
                return;
            }

            if (!entity.SupportsRootMutations)
            {
                return;
            }

            var gt = new BrirariaInputObjectGraphType();
            entity.CreateEntityArgumentInputGT = gt;
            gt.Name = GqlRules.CreateEntityArgumentInputTypeName(entity);
            gt.Description = Properties.Resources.CreationArgument.F(entity.Name);
            // Every argument type carries the client mutation id, which the payload echoes through
            // the field of the same role.
            gt.AddField(
                GqlRules.GetClientMutationIdType(),
                GqlFieldNames.MutationArgument_ClientId,
                Properties.Resources.MutationClientId);
            // The data field is typed with entity.CreateEntityDataInputGT, so the create data
            // builder must have run already. Unlike the update argument's data field, this one is
            // not wrapped in NonNull.
            gt.AddField(
                entity.CreateEntityDataInputGT,
                GqlFieldNames.MutationArgument_DataProperty,
                Descriptions.EntityDataForMutation_Description(GetResourceManager(entity), entity, MutationActionType.Create));
            Schema.RegisterType(gt);
        }

        private void EnsureUpdateEntityArgumentInputType(GqlEntityAdapter entity)
        {
            // Has already been built
            if (entity.UpdateEntityArgumentInputGT != null)
            {
                return;
            }

            if (!entity.SupportsRootMutations)
            {
                return;
            }

            var gt = new BrirariaInputObjectGraphType();
            entity.UpdateEntityArgumentInputGT = gt;
            gt.Name = GqlRules.UpdateEntityArgumentInputTypeName(entity);
            gt.Description = Properties.Resources.UpdateArgument.F(entity.Name);
            gt.AddField(
                GqlRules.GetClientMutationIdType(),
                GqlFieldNames.MutationArgument_ClientId,
                Properties.Resources.MutationClientId);
            // Wrapped in NonNull, so an update request must supply data.
            gt.AddField(
                new NonNullGraphType(entity.UpdateEntityDataInputGT),
                GqlFieldNames.MutationArgument_DataProperty,
                Descriptions.EntityDataForMutation_Description(GetResourceManager(entity), entity, MutationActionType.Update));
            Schema.RegisterType(gt);
        }

        private void EnsureDeleteEntityArgumentInputType(GqlEntityAdapter entity)
        {
            // Has already been built
            if (entity.DeleteEntityArgumentInputGT != null)
            {
                return;
            }

            if (!entity.SupportsRootMutations)
            {
                return;
            }

            var gt = new BrirariaInputObjectGraphType();
            entity.DeleteEntityArgumentInputGT = gt;
            gt.Name = GqlRules.DeleteEntityArgumentInputTypeName(entity);
            gt.Description = Properties.Resources.DeletionArgument.F(entity.Name);
            gt.AddField(
                GqlRules.GetClientMutationIdType(),
                GqlFieldNames.MutationArgument_ClientId,
                Properties.Resources.MutationClientId);
            // Delete accepts either a single key or a list of keys. Both fields are nullable, but
            // entries inside the list cannot be null.
            gt.AddField(
                entity.PKInputGT,
                GqlFieldNames.MutationDeleteArgument_PK,
                Descriptions.EntityDataForMutation_Description(GetResourceManager(entity), entity, MutationActionType.Delete));
            gt.AddField(
                new ListGraphType(new NonNullGraphType(entity.PKInputGT)),
                GqlFieldNames.MutationDeleteArgument_PKs);
            Schema.RegisterType(gt);
        }
        #endregion

        #region Payloads
        /// <summary>
        /// Returns early when GetInputGT finds a type under the payload name. IsTypeOf accepts
        /// every source object, so the type check never rejects a resolved value.
        /// </summary>
        private void EnsureCreateEntityPayloadType(GqlEntityAdapter entity)
        {
            // Has already been built
            var name = GqlRules.CreateEntityPayloadTypeName(entity);
            if (GetInputGT(name) != null)
            {
                return;
            }

            if (!entity.SupportsRootMutations)
            {
                return;
            }

            var gt = new ObjectGraphType
            {
                Name = name,
                Description = Properties.Resources.CreationPayload.F(entity.Name),
                IsTypeOf = x => true
            };
            AddIMutationPayloadFields(gt);

            // The data field is typed with whatever GetFinalInterfaceGT returns for the entity.
            IGraphType subitemGt = GetFinalInterfaceGT(entity);
            gt.AddField(
                subitemGt,
                GqlFieldNames.MutationPayload_DataProperty);
            // Needs IMutationPayload to be set; EnsureAllInputTypes guarantees this by calling
            // EnsurePayload first.
            gt.AddResolvedInterface(IMutationPayload);
            Schema.RegisterType(gt);
        }

        /// <summary>
        /// Same structure as the create payload, differing only in name and description.
        /// </summary>
        private void EnsureUpdateEntityPayloadType(GqlEntityAdapter entity)
        {
            // Has already been built
            var name = GqlRules.UpdateEntityPayloadTypeName(entity);
            if (GetInputGT(name) != null)
            {
                return;
            }

            if (!entity.SupportsRootMutations)
            {
                return;
            }

            var gt = new ObjectGraphType
            {
                IsTypeOf = x => true,
                Name = name,
                Description = Properties.Resources.UpdatePayload.F(entity.Name),
            };

            AddIMutationPayloadFields(gt);
            IGraphType subitemGt = GetFinalInterfaceGT(entity);
            gt.AddField(
                subitemGt,
                GqlFieldNames.MutationPayload_DataProperty);
            gt.AddResolvedInterface(IMutationPayload);
            Schema.RegisterType(gt);
        }

        /// <summary>
        /// The delete payload has only the common interface fields and no data field.
        /// </summary>
        private void EnsureDeleteEntityPayloadType(GqlEntityAdapter entity)
        {
            // Has already been built
            var name = GqlRules.DeleteEntityPayloadTypeName(entity);
            if (GetInputGT(name) != null)
            {
                return;
            }

            if (!entity.SupportsRootMutations)
            {
                return;
            }

            var gt = new ObjectGraphType
            {
                IsTypeOf = x => true,
                Name = name,
                Description = Properties.Resources.DeletionPayload.F(entity.Name),
            };
            AddIMutationPayloadFields(gt);
            gt.AddResolvedInterface(IMutationPayload);
            Schema.RegisterType(gt);
        }

        /// <summary>
        /// Public and static so the interface and every payload get identical fields. Success is
        /// the only non-null field; the message fields are nullable strings.
        /// </summary>
        public static void AddIMutationPayloadFields(ComplexGraphType<object> type)
        {
            type.AddField(
                GqlRules.GetClientMutationIdType(),
                GqlFieldNames.MutationPayload_ClientId,
                Properties.Resources.MutationClientId);
            type.AddField(
                new NonNullGraphType(new BooleanGraphType()),
                GqlFieldNames.MutationPayload_Success);
            type.AddField(
                new StringGraphType(),
                GqlFieldNames.MutationPayload_Message);
            type.AddField(
                new StringGraphType(),
                GqlFieldNames.MutationPayload_MessageCode);
            type.AddField(
                new StringGraphType(),
                GqlFieldNames.MutationPayload_MessageData);
            type.AddField(
                new StringGraphType(),
                GqlFieldNames.MutationPayload_SystemMessage);
        }
        #endregion

        /// <summary>
        /// Creates the interface at most once; later calls leave the existing instance in place.
        /// </summary>
        public void EnsurePayload()
        {
            if (IMutationPayload == null)
            {
                IMutationPayload = CreateIMutationPayload();
            }
        }

        /// <summary>
        /// Invoked once per entity to ensure all input types
        ///  needed to create the mutation type for the entity.
        /// </summary>
        public void EnsureAllInputTypes(GqlEntityAdapter entity)
        {
            // Runs before the view check, so the interface exists even when only views are
            // processed.
            EnsurePayload();
            // Views get no mutation types at all.
            if (entity.Entity.IsView)
            {
                return;
            }

            // The data input builders run before the argument methods, which read
            // entity.CreateEntityDataInputGT and UpdateEntityDataInputGT as field types.
            _createEntityInputGTBuilder.EnsureType(entity);
            _updateEntityInputGTBuilder.EnsureType(entity);
            EnsureCreateEntityArgumentInputType(entity);
            EnsureUpdateEntityArgumentInputType(entity);
            EnsureDeleteEntityArgumentInputType(entity);
            // Payloads come last; each one checks its own name and the entity's
            // SupportsRootMutations flag independently.
            EnsureCreateEntityPayloadType(entity);
            EnsureUpdateEntityPayloadType(entity);
            EnsureDeleteEntityPayloadType(entity);
        }
    }
}
