using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

/// <summary>
/// A property of a mapped type (entity, component or extension).
/// </summary>
public abstract class EntityBasePropertyInfo
{
    public string Name { get; internal init; } = "";

    /// <summary>
    /// The namespace of the mapping; class names of links are resolved in it.
    /// </summary>
    public string Namespace { get; internal init; } = "";

    /// <summary>
    /// The type that declares the property: an entity, a component or an extension.
    /// </summary>
    public IHasApiProperties Owner { get; internal init; } = null!;

    public bool IsApiNullable { get; internal init; }

    public HbmPropertyApiAccess ApiAccess { get; internal init; }

    /// <summary>
    /// Whether the property is in the create input.
    /// </summary>
    public virtual bool FieldIsCreating => ApiAccess.HasFlag(HbmPropertyApiAccess.Create) || ApiAccess.HasFlag(HbmPropertyApiAccess.Change);

    /// <summary>
    /// Whether the property is in the update input.
    /// </summary>
    public virtual bool FieldIsUpdating => ApiAccess.HasFlag(HbmPropertyApiAccess.ChangeLinkContainerAttach) || ApiAccess.HasFlag(HbmPropertyApiAccess.Change);

    public override string ToString() => $"{Owner.Name}.{Name}";
}

/// <summary>
/// A property with a value of a simple type.
/// </summary>
public class EntitySimplePropertyInfo : EntityBasePropertyInfo
{
    public HbmType HbmType { get; internal init; } = null!;

    public HbmTypeInfo HbmTypeInfo { get; internal init; } = null!;

    public bool IsOrderingSupported { get; internal init; }

    public bool IsSupportedInGraphQLAPI { get; internal init; } = true;

    public bool SupportsFullText { get; internal init; }
}

/// <summary>
/// &lt;property&gt;.
/// </summary>
public class EntityHbmPropertyInfo : EntitySimplePropertyInfo
{
    /// <summary>
    /// The enum of the property's type, null for a standard type.
    /// </summary>
    public EnumAdapter? EnumAdapter { get; internal set; }

    public bool IsEnum => EnumAdapter != null;
}

/// <summary>
/// &lt;id&gt;.
/// </summary>
public class EntityIdInfo : EntitySimplePropertyInfo;

/// <summary>
/// &lt;key-property&gt; of a &lt;composite-id&gt;.
/// </summary>
public class EntityKeyPropertyInfo : EntitySimplePropertyInfo;

/// <summary>
/// &lt;discriminator&gt;: named by its column.
/// </summary>
public class EntityHbmDiscriminator : EntitySimplePropertyInfo;

/// <summary>
/// &lt;component&gt;.
/// </summary>
public class ComponentPropertyInfo : EntityBasePropertyInfo
{
    public ComponentClassAdapter ComponentClass { get; internal init; } = null!;
}

/// <summary>
/// &lt;set&gt; of &lt;one-to-many&gt; or &lt;many-to-many&gt;.
/// </summary>
public class EntitySetInfo : EntityBasePropertyInfo
{
    public HbmSet Set { get; internal init; } = null!;

    public EntityAdapter LinkedEntity { get; internal init; } = null!;

    // As for the set adapters of the GraphQL layer: Create and ChangeLinkContainerAttach choose
    // between the containers of a created and of a changed owner; with neither, both are open.
    private bool NeitherContainer => !ApiAccess.HasFlag(HbmPropertyApiAccess.Create) && !ApiAccess.HasFlag(HbmPropertyApiAccess.ChangeLinkContainerAttach);

    private bool CanCreate => ApiAccess.HasFlag(HbmPropertyApiAccess.Create) || NeitherContainer;

    private bool CanChange => ApiAccess.HasFlag(HbmPropertyApiAccess.ChangeLinkContainerAttach) || NeitherContainer;

    private bool CanLink => ApiAccess.HasFlag(HbmPropertyApiAccess.CreateLinkContainer) || ApiAccess.HasFlag(HbmPropertyApiAccess.CreateLinkContainerAttach);

    public override bool FieldIsCreating => CanLink && CanCreate;

    public override bool FieldIsUpdating => CanLink && CanChange
        || ApiAccess.HasFlag(HbmPropertyApiAccess.DetachLink)
        || ApiAccess.HasFlag(HbmPropertyApiAccess.DeleteLink)
        || ApiAccess.HasFlag(HbmPropertyApiAccess.Change);
}

/// <summary>
/// A link to one record of an entity.
/// </summary>
public abstract class EntityFKLinkInfo : EntityBasePropertyInfo
{
    public EntityAdapter LinkedEntity { get; internal init; } = null!;
}

/// <summary>
/// &lt;many-to-one&gt;.
/// </summary>
public class EntityManyToOneInfo : EntityFKLinkInfo
{
    public HbmManyToOne Mto { get; internal init; } = null!;

    /// <summary>
    /// The foreign key columns, one per key property of the linked entity.
    /// </summary>
    public IEnumerable<EntitySimplePropertyInfo> FKProperties { get; internal init; } = [];
}

/// <summary>
/// &lt;one-to-one&gt;.
/// </summary>
public class EntityOneToOneInfo : EntityFKLinkInfo
{
    public HbmOneToOne Oto { get; internal init; } = null!;

    /// <summary>
    /// The key whose values identify the linked record: the primary key of the owner.
    /// </summary>
    public BasePKInfo? UsedKey { get; internal init; }
}

/// <summary>
/// &lt;any&gt;: a link to one record of one of several entities.
/// </summary>
public class EntityManyToAnyInfo : EntityBasePropertyInfo
{
    public HbmAny Any { get; internal init; } = null!;

    /// <summary>
    /// The id column of the linked record.
    /// </summary>
    public EntitySimplePropertyInfo FKProperty { get; internal init; } = null!;

    /// <summary>
    /// The classes of the meta values, each followed by its derived entities: every entity whose
    /// records can be linked. An entity may repeat.
    /// </summary>
    public IEnumerable<EntityAdapter> LinkedEntities { get; internal init; } = [];

    /// <summary>
    /// The classes of the meta values, each once.
    /// </summary>
    public IEnumerable<EntityAdapter> UniqueLinkedEntities { get; internal init; } = [];

    public IEnumerable<EntityAdapter> LinkedEntitiesWithMutationSupport => LinkedEntities.Where(e => e.ParticipatesInMutations).Distinct();

    public bool SingleRow { get; internal init; } = true;
}

/// <summary>
/// &lt;query&gt; in a class: a property computed by a query of the model, with arguments.
/// </summary>
public class EntityHqlQueryInfo : EntityBasePropertyInfo
{
    public string LinkedClass { get; internal init; } = "";

    public EntityAdapter LinkedEntity { get; internal init; } = null!;

    public bool SingleRow { get; internal init; }

    public IEnumerable<(string Name, Type Type)> Arguments { get; internal init; } = [];
}

/// <summary>
/// &lt;full-text-group&gt;: a filter field that searches several full-text fields at once.
/// </summary>
public class FTGroupInfo
{
    public string Name { get; internal init; } = "";
}
