/*
 * Builds GraphQL adapter objects from entity, extension, component, enum and query adapters, and
 * applies API-access overrides supplied by the registered IMetadataOverrideService instances.
 * Entity adapters are built recursively with derived types first. That way, when a base entity's
 * properties are created, an override found for a property can be copied onto same-named
 * properties of every descendant that already exists. Each property adapter comes from a type
 * switch on the property info. At most one override service may return a value for a given entity
 * or property; a second non-null answer throws.
 */
using System.Linq;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Storage.Services.ApiAccessConfigurator;

namespace Briraria.Platform.GraphQL.Services.Services;

public class GqlFactoryDefaultService : IGqlFactoryService
{
    /// <summary>
    /// Consulted for every entity and every property created here; an empty sequence means no
    /// overrides are applied.
    /// </summary>
    private IEnumerable<IMetadataOverrideService> _metadataOverrideService;

    public GqlFactoryDefaultService(IEnumerable<IMetadataOverrideService> metadataOverrideService)
    {
        _metadataOverrideService = metadataOverrideService;
    }

    /// <summary>
    /// gqlBase links a derived adapter to the adapter of its parent entity; top-level calls leave
    /// it null.
    /// </summary>
    public virtual GqlEntityAdapter CreateGqlEntityAdapter(EntityAdapter source, GqlEntityAdapter? gqlBase = null)
    {
        var gqlEntity = new GqlEntityAdapter(source, gqlBase);
        // Derived adapters must exist before the properties below are built, because
        // CreateAvailableProperty walks DerivedTypes to push overrides down; building them
        // afterwards would leave descendants without the override.
        foreach (var derivedEntity in source.DerivedEntities)
        {
            var derivedGqlEntity = CreateGqlEntityAdapter(derivedEntity, gqlEntity);
            gqlEntity.DerivedTypes.Add(derivedGqlEntity);
        }

        // Runs after the derived types are built, so the PK property selector can read each
        // derived adapter's GqlPK, which its own recursive call has already set.
        gqlEntity.GqlPK = CreatePkGqlAdapter(gqlEntity);
        // A null ApiProperties leaves this list null rather than empty. Each list passes a
        // selector naming itself, so an override reaches the matching list in descendants and not
        // the other one.
        gqlEntity.GqlAvailableApiProperties = source.ApiProperties?
            .Select(x => CreateAvailableProperty(gqlEntity, a => a.GqlAvailableApiProperties, x))
            .ToList();

        gqlEntity.GqlAvailableApiPropertiesIncludingBase = source.ApiPropertiesIncludingBase?
            .Select(x => CreateAvailableProperty(gqlEntity, a => a.GqlAvailableApiPropertiesIncludingBase, x))
            .ToList();

        // Example: if two services both return non-null access for the same entity, the first
        // value is stored and the second call throws.
        foreach (var metadataOverrideService in _metadataOverrideService)
        {
            var entityApiAccess = metadataOverrideService.GetEntityApiAccess(gqlEntity.Entity.CSInterfaceFullName, gqlEntity.Entity.ApiAccess);
            if (entityApiAccess != null)
            {
                if (gqlEntity.OverriddenApiAccess != null)
                {
                    throw new InvalidOperationException($"{gqlEntity.Name}.ApiAccess must be configured once");
                }

                gqlEntity.OverriddenApiAccess = entityApiAccess;
            }
        }

        return gqlEntity;
    }
    
    /// <summary>
    /// Properties of an extension push overrides to its target entities instead of to derived
    /// types.
    /// </summary>
    public virtual GqlExtensionAdapter CreateGqlExtensionAdapter(ExtensionAdapter source, GqlTypesRegistry registry)
    {
        var gqlEntity = new GqlExtensionAdapter(source, registry);
        gqlEntity.GqlAvailableApiProperties = source.ApiProperties?
            .Select(x => CreateAvailableProperty(gqlEntity, x))
            .ToList();
        return gqlEntity;
    }
    
    public virtual GqlComponentClassAdapter CreateGqlComponentAdapter(ComponentClassAdapter source)
    {
        var gqlEntity = new GqlComponentClassAdapter(source);
        gqlEntity.GqlAvailableApiProperties = source.ApiProperties?
            .Select(x => CreateAvailableProperty(gqlEntity, a => a.GqlAvailableApiProperties, x))
            .ToList();
        return gqlEntity;
    }

    public virtual GqlEnumAdapter CreateGqlEnumAdapter(EnumAdapter source)
    {
        return new GqlEnumAdapter(source);
    }
    
    public virtual GqlApiQueryAdapter CreateGqlApiQueryAdapter(HqlQueryAdapter source, GqlTypesRegistry registry)
    {
        return new GqlApiQueryAdapter(source, registry);
    }

    /// <summary>
    /// Returns null when the entity has no primary key.
    /// </summary>
    public virtual GqlBasePKAdapter? CreatePkGqlAdapter(GqlEntityAdapter gqlEntityAdapter)
    {
        if (gqlEntityAdapter.Entity.PK is not { } pk)
        {
            return null;
        }

        // Only simple property adapters are kept, so a key property that the switch maps to
        // another adapter kind is dropped by OfType. The selector casts each derived type to
        // GqlEntityAdapter and reads the properties of its already-built GqlPK.
        return new GqlBasePKAdapter(pk)
        {
            Properties = pk.Properties.Select(x => CreateAvailableProperty(gqlEntityAdapter, entity => ((GqlEntityAdapter)entity).GqlPK!.Properties, x)).OfType<GqlSimplePropertyAdapter>().ToList(),
        };
    }

    /// <summary>
    /// Hbm properties, ids, key properties and discriminators all become simple adapters; any info
    /// type not listed throws, naming the type and its owner.
    /// </summary>
    public virtual IGqlBasePropertyAdapter<EntityBasePropertyInfo> CreateGqlPropertyAdapter(EntityBasePropertyInfo entityBasePropertyInfo)
    {
        IGqlBasePropertyAdapter<EntityBasePropertyInfo> gqlProperty = entityBasePropertyInfo switch
        {
            EntityHbmPropertyInfo hbmPropertyInfo => new GqlSimplePropertyAdapter(hbmPropertyInfo),
            EntityIdInfo idInfo => new GqlSimplePropertyAdapter(idInfo),
            EntityKeyPropertyInfo keyInfo => new GqlSimplePropertyAdapter(keyInfo),
            EntityHbmDiscriminator discriminatorInfo => new GqlSimplePropertyAdapter(discriminatorInfo),
            ComponentPropertyInfo componentInfo => new GqlComponentPropertyAdapter(componentInfo),
            EntitySetInfo setInfo => new GqlSetPropertyAdapter(setInfo),
            EntityManyToOneInfo manyToOneInfo => new GqlManyToOnePropertyAdapter(manyToOneInfo),
            EntityManyToAnyInfo manyToAnyInfo => new GqlManyToAnyPropertyAdapter(manyToAnyInfo),
            EntityOneToOneInfo oneToOneInfo => new GqlOneToOnePropertyAdapter(oneToOneInfo),
            EntityHqlQueryInfo queryInfo => new GqlHqlQueryPropertyAdapter(queryInfo),
            _ => throw new InvalidOperationException($"Wrong propertyType {entityBasePropertyInfo.GetType().Name} ({entityBasePropertyInfo.Owner.Name})"),
        };
        return gqlProperty;
    }
    
    /// <summary>
    /// props chooses which collection on each descendant receives the override, so the same logic
    /// serves the regular list, the including-base list and the PK list.
    /// </summary>
    public virtual IGqlBasePropertyAdapter<EntityBasePropertyInfo> CreateAvailableProperty(
        GqlTypeWithPropertiesAdapter gqlEntity, 
        Func<GqlTypeWithPropertiesAdapter, IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>>> props, 
        EntityBasePropertyInfo entityBasePropertyInfo)
    {
        var gqlProperty = CreateGqlPropertyAdapter(entityBasePropertyInfo);
        foreach (var metadataOverrideService in _metadataOverrideService)
        {
            var propertyApiAccess = metadataOverrideService.GetPropertyApiAccess(gqlEntity.BaseRaw.CSInterfaceFullName, gqlProperty.Name, gqlProperty.ApiAccess);
            if (propertyApiAccess != null)
            {
                if (gqlProperty.OverriddenApiAccess != null)
                {
                    throw new InvalidOperationException($"{gqlEntity.Name}.{gqlProperty.Name}.{nameof(gqlProperty.ApiAccess)} must be configured once");
                }

                gqlProperty.OverriddenApiAccess = propertyApiAccess;
                // Example: with base A, derived B and B's derived C, an override on A.Name is
                // copied to B.Name and then to C.Name through the recursion in SetDeepProperty.
                foreach (GqlTypeWithPropertiesAdapter derivedGqlEntity in gqlEntity.DerivedTypes)
                {
                    SetDeepProperty(derivedGqlEntity, props, gqlProperty);
                }
            }
        }

        return gqlProperty;
    }

    public virtual IGqlBasePropertyAdapter<EntityBasePropertyInfo> CreateAvailableProperty(GqlExtensionAdapter gqlEntity, EntityBasePropertyInfo entityBasePropertyInfo)
    {
        var gqlProperty = CreateGqlPropertyAdapter(entityBasePropertyInfo);
        
        foreach (var metadataOverrideService in _metadataOverrideService)
        {
            var propertyApiAccess = metadataOverrideService.GetPropertyApiAccess(gqlEntity.BaseRaw.CSInterfaceFullName, gqlProperty.Name, gqlProperty.ApiAccess);
            if (propertyApiAccess != null)
            {
                if (gqlProperty.OverriddenApiAccess != null)
                {
                    throw new InvalidOperationException($"{gqlEntity.Name}.{gqlProperty.Name}.{nameof(gqlProperty.ApiAccess)} must be configured once");
                }

                gqlProperty.OverriddenApiAccess = propertyApiAccess;
                // Each target gets the override in both of its property lists, and SetDeepProperty
                // carries it on into every type derived from that target.
                foreach (GqlEntityAdapter target in gqlEntity.Targets)
                {
                    SetDeepProperty(target, x => x.GqlAvailableApiProperties, gqlProperty);
                    SetDeepProperty(target, x => x.GqlAvailableApiPropertiesIncludingBase, gqlProperty);
                }
            }
        }

        return gqlProperty;
    }

    /// <summary>
    /// Copies the override onto the first property in props(gqlEntity) whose name matches exactly,
    /// then repeats this for the whole derived-type subtree.
    /// </summary>
    private void SetDeepProperty(GqlTypeWithPropertiesAdapter gqlEntity, Func<GqlTypeWithPropertiesAdapter, IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>>> props, IGqlBasePropertyAdapter<EntityBasePropertyInfo> gqlProperty)
    {
        var existingProperty = props(gqlEntity)
            .FirstOrDefault(x => x.Name == gqlProperty.Name);
        // If this type has no property with that name, nothing changes here, but the recursion
        // still continues so deeper types that do have it are updated.
        if (existingProperty != null)
        {
            existingProperty.OverriddenApiAccess = gqlProperty.OverriddenApiAccess;
        }

        foreach (GqlTypeWithPropertiesAdapter derivedGqlEntity in gqlEntity.DerivedTypes)
        {
            SetDeepProperty(derivedGqlEntity, props, gqlProperty);
        }
    }
}
