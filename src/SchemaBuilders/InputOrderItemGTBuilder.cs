/*
 * Builds the GraphQL input types that clients use to state the sort order for an entity or
 * component type. EnsureType creates one order-item input type per type and registers it in the
 * schema before filling it. It then adds a sort-direction field for each primary-key property and
 * each readable simple property that supports ordering. Component, many-to-one, one-to-one and
 * single-row query properties get a field typed with the linked type's own order input, which
 * EnsureType builds recursively first. Single-row many-to-any properties get a combined input.
 * Finally it maps the generic order-item interface of the type's C# interface to the matching
 * graph type.
 */
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Interfaces;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Types;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL.Types;
using System;
using System.Linq;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    public class InputOrderItemGTBuilder : BaseGTBuilder
    {
        #region Constructor

        public InputOrderItemGTBuilder(BaseGTBuilderArgs args) :
            base(args)
        {
        }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Leaf sort field: the client passes a sort direction for this property, under the
        /// property's GraphQL field name.
        /// </summary>
        private void AddField(IComplexGraphType orderItemGT, GqlTypeAdapters.PropertyInfo.Abstractions.IGqlBasePropertyAdapter<EntityBasePropertyInfo> propertyInfo)
        {
            var fieldDefinition = new FieldType
            {
                Name = propertyInfo.Name.ToGqlFieldName(),
                Description = Resources.SortField,
                ResolvedType = new SortDirectionGT()
            };

            orderItemGT.AddField(fieldDefinition);
        }

        private void AddField(IComplexGraphType orderItemGT, GqlTypeAdapters.PropertyInfo.Abstractions.IGqlBasePropertyAdapter<EntityBasePropertyInfo> propertyInfo, IGqlInterfacedTypeAdapter linkedEntity)
        {
            // Builds the linked type's order input first, so the GetInputGT lookup below has a
            // type to return.
            EnsureType(linkedEntity);

            var fieldDefinition = new FieldType
            {
                Name = propertyInfo.Name.ToGqlFieldName(),
                Description = Resources.SortFieldComplex,
                ResolvedType = GetInputGT(linkedEntity.OrderItemInputTypeName()),
            };

            orderItemGT.AddField(fieldDefinition);
        }

        private void AddField(IComplexGraphType orderItemGT, IGqlInterfacedTypeAdapter entity, GqlTypeAdapters.PropertyInfo.GqlManyToAnyPropertyAdapter propertyInfo)
        {
            // The name joins entity, property and suffix; for example, entity "Order" with
            // property "Target" gives "OrderTargetOrderInput".
            var anyGT = new InputObjectGraphType()
            {
                Name = entity.Name + propertyInfo.Name + "OrderInput"
            };

            // One field per distinct linked entity, each typed with that entity's order input, so
            // a client can sort by whichever target type applies.
            foreach (var linkedEntityAdapter in propertyInfo.UniqueLinkedEntities)
            {
                GqlEntityAdapter linkedEntity = linkedEntityAdapter.GqlEntity.AsGqlEntity();

                EnsureType(linkedEntity);

                var fieldDefinition = new FieldType
                {
                    Name = linkedEntity.Name.ToGqlFieldName(),
                    Description = Resources.SortFieldComplex,
                    ResolvedType = GetInputGT(linkedEntity.OrderItemInputTypeName()),
                };

                anyGT.AddField(fieldDefinition);
            }

            var orderFieldDefinition = new FieldType
            {
                Name = propertyInfo.Name.ToGqlFieldName(),
                Description = Resources.SortFieldComplex,
                ResolvedType = anyGT,
            };

            orderItemGT.AddField(orderFieldDefinition);

            // The combined input is registered only after its fields are added and it is attached
            // to the parent type.
            Schema.RegisterType(anyGT);
        }

        private void AddFullTextScoreField(IComplexGraphType orderItemGT)
        {
            var fieldDefinition = new FieldType
            {
                Name = "_ftScore",
                Description = Resources.FtsScoreSortField,
                ResolvedType = new SortDirectionGT()
            };

            orderItemGT.AddField(fieldDefinition);
        }

        #endregion Private Methods

        public void EnsureType(IGqlInterfacedTypeAdapter type)
        {
            string orderItemInputTypeName = type.OrderItemInputTypeName();

            // An input type already found under this name has been built, or is being built, so
            // the method does no more work.
            if (GetInputGT(orderItemInputTypeName) != null)
            {
                return;
            }

            Type orderType = type.GetOrderType(ResolversAssembly);

            var orderItemGT = CreateOrderItemGT(orderType);

            // The name comes from the adapter, not from the generic graph type, so GetInputGT can
            // later find the type by this name.
            orderItemGT.Name = orderItemInputTypeName;

            // Registering before the fields are added lets a nested EnsureType call for the same
            // name, reached through links that lead back here, stop at the check above.
            Schema.RegisterType(orderItemGT);

            // Primary-key properties always get sort fields; a type without GqlPK simply has none
            // of these.
            if (type.GqlPK != null)
            {
                foreach (var pkProperty in type.GqlPK.Properties)
                {
                    AddField(orderItemGT, pkProperty);
                }
            }

            foreach (var propertyInfo in type.GqlAvailableApiPropertiesIncludingBase.Where(p => p.CanRead))
            {
                switch (propertyInfo)
                {
                    case GqlTypeAdapters.PropertyInfo.GqlSimplePropertyAdapter sp:
                        // Simple properties that do not support ordering are left out of the input
                        // type.
                        if (!sp.IsOrderingSupported)
                        {
                            continue;
                        }

                        AddField(orderItemGT, sp);
                        break;
                    case GqlTypeAdapters.PropertyInfo.GqlComponentPropertyAdapter cp:
                        AddField(orderItemGT, cp, cp.ComponentClass.GqlComponentClass.AsGqlComponentClass());
                        break;
                    case GqlTypeAdapters.PropertyInfo.GqlManyToOnePropertyAdapter mtop:
                        AddField(orderItemGT, mtop, mtop.LinkedEntity.GqlEntity.AsGqlEntity());
                        break;
                    case GqlTypeAdapters.PropertyInfo.GqlOneToOnePropertyAdapter otop:
                        AddField(orderItemGT, otop, otop.LinkedEntity.GqlEntity.AsGqlEntity());
                        break;
                    case GqlTypeAdapters.PropertyInfo.GqlManyToAnyPropertyAdapter mtap:
                        // Only single-row links can be sorted on; collection-valued many-to-any
                        // properties are skipped.
                        if (!mtap.SingleRow)
                        {
                            continue;
                        }

                        AddField(orderItemGT, type, mtap);
                        break;
                    case GqlTypeAdapters.PropertyInfo.GqlHqlQueryPropertyAdapter hqp:
                        // Query properties follow the same rule: only single-row results get a
                        // sort field.
                        if (!hqp.SingleRow)
                        {
                            continue;
                        }

                        AddField(orderItemGT, hqp, hqp.LinkedEntity.GqlEntity.AsGqlEntity());
                        break;
                }
            }

            AddFullTextScoreField(orderItemGT);

            // Lets the schema resolve IOrderItem of the type's C# interface to the
            // OrderItemGraphType built for its order type.
            Schema.RegisterTypeMapping(typeof(IOrderItem<>).MakeGenericType(type.GetCSInterface(DataContextInterfaceAssemblies)), typeof(OrderItemGraphType<>).MakeGenericType(orderType));
        }

        private IInputObjectGraphType CreateOrderItemGT(Type orderType)
        {
            // Uses reflection because the order type is only known at runtime; the result is cast
            // to the input-object interface the caller needs.
            return (IInputObjectGraphType)Activator.CreateInstance(typeof(OrderItemGraphType<>).MakeGenericType(orderType));
        }
    }
}
