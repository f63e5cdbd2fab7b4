/*
 * Builds the GraphQL input types used to filter entity queries. EnsureType finds an entity's
 * filter class in ResolversAssembly, wraps it in FilterGraphType<>, registers the instance and its
 * type mappings, and then adds fields: "and"/"or" lists, primary-key and simple-property operation
 * sets, component filters, to-one and collection link filters, polymorphic many-to-any filters and
 * full-text group fields. Link and component fields call EnsureType again for the related type.
 * Each generated type is first looked up in the schema and is registered before its fields are
 * filled, so repeated or cyclic references reuse one instance. The to-one and collection operation
 * sets are shared per linked entity and looked up by name.
 */
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Filters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.Interfaces;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Types;
using Briraria.Platform.GraphQL.Services.Types.AutoTypes;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Filters;
using Briraria.Platform.Storage.Filters.Attributes;
using Briraria.Platform.Storage.Filters.OperationSets;
using GraphQL.Types;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    /// <summary>
    /// ГТ-Построитель для фильтров GraphQL по простым InputObject
    /// </summary>
    public class InputFilterGTBuilder(BaseGTBuilderArgs args ) : BaseGTBuilder(args)
    {
        /// <summary>
        /// Sets ResolvedType, so this overload is for graph type instances already built by this
        /// builder; the name always goes through GqlRules.ToGqlFieldName.
        /// </summary>
        private void AddField( InputObjectGraphType owner, string name, IGraphType graphType, string description )
        {
            owner.AddField( new FieldType
            {
                Name = GqlRules.ToGqlFieldName( name ),
                ResolvedType = graphType,
                Description = description
            } );
        }
        /// <summary>
        /// Sets Type instead of ResolvedType, for generic graph types closed with MakeGenericType
        /// that the schema turns into instances itself.
        /// </summary>
        private void AddField( InputObjectGraphType owner, string name, Type graphType, string description )
        {
            owner.AddField( new FieldType
            {
                Name = GqlRules.ToGqlFieldName( name ),
                Type = graphType,
                Description = description
            } );
        }
        /// <summary>
        /// Создает ГТ для схемы
        /// </summary>
        /// <param name="linkedType">тип, на который указывает FK</param>
        private IInputObjectGraphType EnsureXToOneOperationSetGT(IGqlInterfacedTypeAdapter linkedType)
        {
            var name = GqlRules.GetXToOneOperationSetName( linkedType );
            // The type name is derived from the linked entity, so all to-one links to the same
            // entity share one operation-set type, found here by name.
            var res = Schema.AdditionalTypeInstances.FirstOrDefault(t => t.Name == name);
            if( res is not null ) return (IInputObjectGraphType) res;
            BrirariaInputObjectGraphType gt = new ();
            gt.Name = name;
            gt.Description = Resources.XToOneOperationSetType;
            // Registered before EnsureType runs for the linked entity, so a recursive path that
            // comes back to this entity finds the type by name instead of building a second one
            // with the same name.
            Schema.RegisterType(gt);
            var targetFilter = EnsureType(linkedType);
            // "Matches" takes the linked entity's full filter, so conditions can be nested on the
            // related row; "IsNull" is a plain boolean.
            AddField( gt, "Matches", targetFilter, Resources.FilterMatch );
            AddField( gt, "IsNull", new BooleanGraphType(), Resources.OperationIsNull );
            return gt;
        }
        /// <summary>
        /// Создает ГТ для схемы для работы с коллекциями
        /// </summary>
        /// <param name="linkedType">тип, на который указывает FK</param>
        private IInputObjectGraphType EnsureCollectionOperationSetGT( IGqlInterfacedTypeAdapter linkedType )
        {
            var name = GqlRules.GetCollectionOperationSetName( linkedType );
            // When TryGetInputGT finds a type under this name, it is returned unchanged, so each
            // linked entity gets one collection operation set.
            if (TryGetInputGT( name, out var gt)) return gt;
            BrirariaInputObjectGraphType collectionFilter = new();
            collectionFilter.Name = name;
            collectionFilter.Description = Resources.CollectionOperationSetType;
            Schema.RegisterType( collectionFilter );
            // The fields come by reflection from the open generic CollectionOperationSet<>. Only
            // properties that carry OperationTypeAttribute become fields, and each field keeps the
            // property's own name.
            var properties = typeof( CollectionOperationSet<> ).GetProperties();
            foreach( var property in properties )
            {
                var operationTypeAttribute = property.GetCustomAttributes( true ).OfType<OperationTypeAttribute>().FirstOrDefault();
                if( operationTypeAttribute is not null )
                {
                    var operationType = operationTypeAttribute.OperationType;
                    // Existence operations take the linked entity's filter as their argument.
                    // Count operations get a count operation set. Any other operation type throws,
                    // so an operation added to CollectionOperationSet<> cannot be left out of the
                    // schema without notice.
                    var operation = GqlNavigationPropertyFilterOperations.ExistanceOperations.FirstOrDefault( op => op.OperationType == operationType );
                    if( operation is not null )
                    {
                        //сслыки-FK
                        var targetFilter = EnsureType( linkedType );
                        AddField( collectionFilter, property.Name, targetFilter, operation.Description );
                    }
                    else if( GqlNavigationPropertyFilterOperations.CountOperations.FirstOrDefault( op => op.OperationType == operationType ) is not null )
                    {
                        //счетчики
                        var filterType = linkedType.GetFilterType( ResolversAssembly );
                        // Closed over the linked entity's filter class: for filter class X this
                        // gives CountOperationSetGraphType<X>, passed as a Type for the schema to
                        // resolve.
                        var targetType = typeof( CountOperationSetGraphType<> ).MakeGenericType( filterType );

                        AddField( collectionFilter, property.Name, targetType, Resources.OperationCount );
                    }
                    else
                        throw new NotSupportedException( $"Операция {operationType} на свойстве {property.Name} из типа {typeof( CollectionOperationSet<> ).Name} не обработана." );
                }
            }
            return collectionFilter;
        }
        private void AddSimpleOperationSet( IGqlInterfacedTypeAdapter owner, GqlSimplePropertyAdapter propertyInfo, IComplexGraphType filterInput )
        {
            // A property whose HBM info has no operation-set type gets no filter field.
            if( propertyInfo.HbmTypeInfo?.OperationSetType is null )
                return;
            // Handle-typed properties are filterable only when they support full-text search.
            if( propertyInfo.HbmTypeInfo.IsHandle && !propertyInfo.SupportsFullText )
                return;
            // Null when neither the standard registry nor the enum fallback gives a type; the
            // property is then skipped without error.
            var operationSetType = GetOperationSetGT( propertyInfo );
            if( operationSetType is null ) return;
            var fieldType = new FieldType
            {
                Name = GqlRules.ToGqlFieldName( propertyInfo.Name ),
                Type = operationSetType
            };
            if( fieldType.Type is null )
            {
                throw new BuildSchemaException( Resources.OperationSetGTMissing.F( owner.Name, propertyInfo.Name, propertyInfo.SupportsFullText ) );
            }

            filterInput.AddField( fieldType );
        }

        private void AddFTGroupOperationSet( IGqlInterfacedTypeAdapter owner, FTGroupInfo ftGroup, IComplexGraphType filterInput )
        {
            // Every full-text group gets the same operation set, closed over FTGroupOperationSet,
            // under a field named after the group.
            var fieldType = new FieldType
            {
                Name = GqlRules.ToGqlFieldName( ftGroup.Name ),
                Type = typeof( OperationSetGraphType<> ).MakeGenericType( typeof( FTGroupOperationSet ) )
            };
            filterInput.AddField( fieldType );
        }

        private void AddComponentField( IGqlInterfacedTypeAdapter owner, string propertyName, IGqlInterfacedTypeAdapter linkedEntity, IComplexGraphType filterInput )
        {
            //компоненты линкованные
            var filterType = EnsureType( linkedEntity );
            var fieldType = new FieldType
            {
                Name = GqlRules.ToGqlFieldName( propertyName ),
                ResolvedType = filterType
            };
            filterInput.AddField( fieldType );
        }

        private void AddXToOneOperationSet( IGqlInterfacedTypeAdapter owner, IGqlFKPropertyAdapter<EntityFKLinkInfo> propertyInfo, IComplexGraphType filterInput )
        {
            //M-1, 1-1
            var linkedEntity = propertyInfo.LinkedEntity.GqlEntity.AsGqlEntity();
            // Shared per linked entity; see EnsureXToOneOperationSetGT.
            var gt = EnsureXToOneOperationSetGT( linkedEntity );
            var gtField = new FieldType
            {
                Name = GqlRules.ToGqlFieldName( propertyInfo.Name ),
                Description = Resources.XToOneOperationSetField,
                ResolvedType = gt
            };
            filterInput.AddField( gtField );
        }

        private void AddCollectionOperationSet( IGqlInterfacedTypeAdapter owner, GqlSetPropertyAdapter propertyInfo, IComplexGraphType filterInput )
        {
            // Only one-to-many and many-to-many set items produce a field; any other set item kind
            // adds nothing and raises no error.
            switch( propertyInfo.Set.Item )
            {
                case HbmOneToMany:
                case HbmManyToMany:
                    //работает только для 1-M и M-M
                    var linkedEntity = propertyInfo.LinkedEntity.GqlEntity.AsGqlEntity();
                    var gt = EnsureCollectionOperationSetGT( linkedEntity );
                    var gtField = new FieldType
                    {
                        Name = GqlRules.ToGqlFieldName( propertyInfo.Name ),
                        Description = Resources.CollectionOperationSetField,
                        ResolvedType = gt
                    };
                    filterInput.AddField( gtField );
                    break;
            }
        }

        private void AddCollectionOperationSet( IGqlInterfacedTypeAdapter owner, GqlHqlQueryPropertyAdapter propertyInfo, IComplexGraphType filterInput )
        {
            // A multi-row HQL query property is treated as a collection of its linked entity, with
            // no check on a set item kind.
            var linkedEntity = propertyInfo.LinkedEntity.GqlEntity.AsGqlEntity();
            var gt = EnsureCollectionOperationSetGT( linkedEntity );
            var gtField = new FieldType
            {
                Name = GqlRules.ToGqlFieldName( propertyInfo.Name ),
                Description = Resources.CollectionOperationSetField,
                ResolvedType = gt
            };
            filterInput.AddField( gtField );
        }

        private void AddXToOneOperationSet( IGqlInterfacedTypeAdapter owner, GqlHqlQueryPropertyAdapter propertyInfo, IComplexGraphType filterInput )
        {
            //M-1, 1-1
            var linkedEntity = propertyInfo.LinkedEntity.GqlEntity.AsGqlEntity();
            // Single-row HQL query properties reuse the same to-one operation set as many-to-one
            // and one-to-one links.
            var gt = EnsureXToOneOperationSetGT( linkedEntity );
            var gtField = new FieldType
            {
                Name = GqlRules.ToGqlFieldName( propertyInfo.Name ),
                Description = Resources.XToOneOperationSetField,
                ResolvedType = gt
            };
            filterInput.AddField( gtField );
        }

        private void AddAndField( IGqlInterfacedTypeAdapter owner, IComplexGraphType filterInput )
        {
            // "and" and "or" are lists of non-null filters of the same entity. They are passed as
            // a CLR Type, so they need no recursive EnsureType call; the schema resolves them
            // later.
            var fieldType = new FieldType
            {
                Name = "and",
                Type = GetCollectionFilterGT( owner )
            };
            filterInput.AddField( fieldType );
        }

        private void AddOrField( IGqlInterfacedTypeAdapter owner, IComplexGraphType filterInput )
        {
            var fieldType = new FieldType
            {
                Name = "or",
                Type = GetCollectionFilterGT( owner )
            };
            filterInput.AddField( fieldType );
        }

        /// <summary>
        /// Создает ГТ для схемы
        /// </summary>
        /// <param name="type">сущность GQL</param>
        public IInputObjectGraphType EnsureType( IGqlInterfacedTypeAdapter type )
        {
            //ГТ для запроса из Resolvers.dll
            var csType = type.GetFilterType( ResolversAssembly );
            //ГТ (GraphType) для запроса в схеме
            var filterType = GetFilterGT( csType );
            // The cache key is the closed FilterGraphType<> CLR type, not the name, so a second
            // call for the same entity returns the instance made by the first call.
            var res = Schema.AdditionalTypeInstances.FirstOrDefault(t => t.GetType() == filterType);
            if( res is not null ) return (IInputObjectGraphType) res;
            var filterInput = CreateFilterGT( filterType );
            // Name assigned here because CreateFilterGT builds the instance only through its
            // parameterless constructor.
            filterInput.Name = GqlRules.FilterInputTypeName( type );
            // Registration comes before any field is added, so recursion through components, links
            // or and/or can reach this filter. The check above then returns the half-built instance
            // instead of building another.
            Schema.RegisterType( filterInput );

            // Both the filter class and IQueryFilter<> over the entity's data-context interface
            // map to the same graph type, so arguments declared with either type resolve to this
            // input.
            Schema.RegisterTypeMapping( csType, filterType );
            Schema.RegisterTypeMapping( typeof( IQueryFilter<> ).MakeGenericType( type.GetCSInterface( DataContextInterfaceAssemblies ) ), filterType );
            //и - or
            AddAndField( type, filterInput );
            AddOrField( type, filterInput );
            // Primary-key properties are added first; entities with no GqlPK skip this step.
            if( type.GqlPK is not null )
            {
                foreach( var prop in type.GqlPK.Properties )
                    AddSimpleOperationSet( type, prop, filterInput );
            }
            // Only readable properties, including those inherited from base types, are considered.
            // A property whose adapter matches none of the cases gets no filter field.
            foreach (var propertyInfo in type.GqlAvailableApiPropertiesIncludingBase.Where(p => p.CanRead))
            {
                switch(propertyInfo)
                {
                    case GqlSimplePropertyAdapter info:
                        AddSimpleOperationSet( type, info, filterInput );
                        break;
                    case GqlComponentPropertyAdapter component:
                        AddComponentField( type, component.Name, component.ComponentClass.GqlComponentClass.AsGqlComponentClass(), filterInput );
                        break;
                    case GqlSetPropertyAdapter adapter:
                        AddCollectionOperationSet( type, adapter, filterInput );
                        break;
                    case GqlManyToOnePropertyAdapter manyToOne:
                        AddXToOneOperationSet( type, manyToOne, filterInput );
                        break;
                    case GqlOneToOnePropertyAdapter oneToOne:
                        AddXToOneOperationSet( type, oneToOne, filterInput );
                        break;
                    case GqlManyToAnyPropertyAdapter manyToAny:
                        AddXToAnyOperationSet( type, manyToAny, filterInput );
                        break;
                    case GqlHqlQueryPropertyAdapter hqlQuery:
                        // A single-row HQL query filters like a to-one link; any other HQL query
                        // filters like a collection.
                        if( hqlQuery.SingleRow )
                        {
                            AddXToOneOperationSet( type, hqlQuery, filterInput );
                        }
                        else
                        {
                            AddCollectionOperationSet( type, hqlQuery, filterInput );
                        }
                        break;
                }
            }
            //остальные фильтры вынесены в отдельные поля
            foreach (var ftGroup in type.FTGroupsIncludingBase)
            {
                // Full-text groups, including inherited ones, come after all property fields.
                AddFTGroupOperationSet( type, ftGroup, filterInput );
            }
            return filterInput;
        }

        private void AddXToAnyOperationSet( IGqlInterfacedTypeAdapter entity, GqlManyToAnyPropertyAdapter propertyInfo, IComplexGraphType filterInput )
        {
            // The filter class name is built from the entity's namespace, its name and the
            // property name. For namespace N, entity Order and property Target this gives
            // "N._Order_TargetQueryFilter".
            var csName = $"{((IGqlRawTypeAndNamespace)entity).Namespace}._{entity.Name}_{propertyInfo.Name}QueryFilter";
            var csType = ResolversAssembly.GetType( csName );
            var typeGT = GetFilterGT( csType );
            // Cached by the closed FilterGraphType<> type, which is unique per entity and property
            // because the class name includes both.
            var existingType = Schema.AdditionalTypeInstances.FirstOrDefault(t => t.GetType() == typeGT);
            if( existingType is not null ) return;
            IInputObjectGraphType filter = CreateFilterGT( typeGT );
            Schema.RegisterType( filter );
            Schema.RegisterTypeMapping( csType, typeGT );
            // For entity Order and property Target this gives
            // "OrderTargetPolymorphQueryFilterInput".
            filter.Name = entity.Name + propertyInfo.Name + "PolymorphQueryFilterInput";
            //or
            FieldType field = new()
            {
                Name = "or",
                ResolvedType = new ListGraphType( new NonNullGraphType( filter ) )
            };
            // The "or" field is a list of non-null instances of this same polymorphic filter, so
            // alternatives can be combined across the possible linked types.
            filter.AddField( field );
            //входящие QueryFilter для свойств
            foreach (var linkedEntity in propertyInfo.UniqueLinkedEntities)
            {
                // Each distinct linked entity becomes one field named after that entity.
                // EnsureCollectionOperationSetGT runs first, so the lookup by name through
                // GetInputGT can find the type.
                var linkedGqlEntity = linkedEntity.GqlEntity.AsGqlEntity();
                EnsureCollectionOperationSetGT( linkedGqlEntity );
                var linkedEntityProperty = new FieldType
                {
                    Name = GqlRules.ToGqlFieldName(linkedGqlEntity.Name),
                    Description = Resources.XToOneOperationSetField,
                    ResolvedType = GetInputGT( GqlRules.GetCollectionOperationSetName( linkedGqlEntity ) )
                };
                filter.AddField( linkedEntityProperty );
            }

            var gtField = new FieldType
            {
                Name = GqlRules.ToGqlFieldName( propertyInfo.Name ),
                Description = Resources.SortFieldComplex,
                ResolvedType = filter
            };
            // The polymorphic filter is attached to the owner's filter under the property's name.
            filterInput.AddField( gtField );
        }

        private Type GetFilterGT( IGqlInterfacedTypeAdapter interfacedTypeAdapter )
        {
            var filterType = interfacedTypeAdapter.GetFilterType( ResolversAssembly );
            // Resolves the adapter's filter class in ResolversAssembly and wraps it in the same
            // way as the Type overload.
            return GetFilterGT( filterType );
        }
        private Type GetFilterGT( Type filterType )
        {
            // For filter class X this returns FilterGraphType<X>, the CLR type that is also used
            // as the cache key in EnsureType.
            return typeof( FilterGraphType<> ).MakeGenericType( filterType );
        }
        private Type GetCollectionFilterGT( IGqlInterfacedTypeAdapter interfacedTypeAdapter )
        {
            var filterType = interfacedTypeAdapter.GetFilterType( ResolversAssembly );
            // For filter class X this returns ListGraphType<NonNullGraphType<FilterGraphType<X>>>,
            // which is the list shape used for "and" and "or".
            return typeof( ListGraphType<> ).MakeGenericType( typeof( NonNullGraphType<> ).MakeGenericType( typeof( FilterGraphType<> ).MakeGenericType( filterType ) ) );
        }
        private IInputObjectGraphType CreateFilterGT( Type filterType )
        {
            // Activator.CreateInstance needs a public parameterless constructor on the closed
            // graph type; the result is cast to the input-object interface.
            var instance = (IInputObjectGraphType?)Activator.CreateInstance( filterType );
            return instance!;
        }

        private Type? GetOperationSetGT( GqlSimplePropertyAdapter propInfo )
        {
            // The not-null flag comes from the API nullability and takes part in the registry
            // lookup, so a type can map to different operation sets depending on whether it is
            // nullable.
            var notNull = !propInfo.IsApiNullable;
            var hbmTypeInfo = GqlStandardHbmTypeRegistry.GetHbmTypeInfo( propInfo.HbmType, notNull );
            if (hbmTypeInfo is null && propInfo is not null)
            {
                // Enum fallback, used only when the registry has no entry for the type. For an
                // enum E this gives EnumOperationSetGraphType<E> when not-null, otherwise
                // NullableEnumOperationSetGraphType<E>.
                if (propInfo.BasePropertyInfo is EntityHbmPropertyInfo { IsEnum: true } info)
                {
                    var enumType = ((GqlEnumAdapter) info.EnumAdapter.GqlEnum).GetEnumType( DataContextInterfaceAssemblies );
                    return notNull
                        ? typeof( EnumOperationSetGraphType<> ).MakeGenericType( enumType )
                        : typeof( NullableEnumOperationSetGraphType<> ).MakeGenericType( enumType );
                }
            }
            // Null when there is neither a registry entry nor an enum match, which makes
            // AddSimpleOperationSet skip the property.
            return hbmTypeInfo?.OperationSetGT;
        }
    }
}
