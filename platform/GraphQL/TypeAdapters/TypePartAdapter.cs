using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.TypeAdapters;

public static class MetadataNaming
{
    /// <summary>
    /// Shop + Order → Shop.Order; a name that holds a dot is already full.
    /// </summary>
    public static string GetTypeFullName(string @namespace, string name) => name.Contains('.') ? name : $"{@namespace}.{name}";
}

/// <summary>
/// A mapped type: entity, component, enum, extension or saved query.
/// </summary>
public abstract class TypePartAdapter
{
    internal TypePartAdapter(string name, MappingFileInfo file)
    {
        Name = name;
        Namespace = file.Namespace;
        DataContextSourceName = file.DataContextSourceName;
        ResourceType = file.ResourceType;
    }

    public string Name { get; }

    public string Namespace { get; }

    public string FullName => MetadataNaming.GetTypeFullName(Namespace, Name);

    /// <summary>
    /// Whether the model has a C# interface I{Name} for the type (and the schema GraphQL interfaces).
    /// </summary>
    public virtual bool SupportsCSInterface => true;

    /// <summary>
    /// Shop.Order → Shop.IOrder; the type's own full name when it has no interface.
    /// </summary>
    public string CSInterfaceFullName => SupportsCSInterface ? MetadataNaming.GetTypeFullName(Namespace, CSNames.GetCSInterfaceName(Name)) : FullName;

    /// <summary>
    /// The data context of the mapping (Main: the data context interface Shop.IMain).
    /// </summary>
    public string DataContextSourceName { get; }

    /// <summary>
    /// The full name of the resource class with the names and descriptions of the types, in the
    /// assembly of the data context interface.
    /// </summary>
    public string ResourceType { get; }

    public override string ToString() => FullName;
}

/// <summary>
/// The data context interface of a type: {Namespace}.I{DataContextSourceName}; DefaultFieldName is
/// the non-public field of that type in the model's {Namespace}._Query class (_main for Main).
/// </summary>
public class DataContextInterfaceInfo
{
    internal DataContextInterfaceInfo(string @namespace, string dataContextSourceName)
    {
        FullName = MetadataNaming.GetTypeFullName(@namespace, CSNames.GetCSInterfaceName(dataContextSourceName));
        DefaultFieldName = "_" + dataContextSourceName.ToFLLC();
    }

    public string FullName { get; }

    public string DefaultFieldName { get; }
}

/// <summary>
/// A type with properties: entity, component or saved query.
/// </summary>
public abstract class TypeWithPropertiesAdapter : TypePartAdapter, ITypeWithPropertiesAdapter, IHasApiProperties
{
    internal TypeWithPropertiesAdapter(string name, MappingFileInfo file) : base(name, file)
    {
        DataContextInterface = new DataContextInterfaceInfo(Namespace, DataContextSourceName);
    }

    public DataContextInterfaceInfo DataContextInterface { get; }

    /// <summary>
    /// Names the root query fields (orders, ordersPg, ordersCr) and their resolvers.
    /// </summary>
    public string PluralName { get; internal set; } = "";

    public List<AltPKInfo> AlternativePKs { get; } = [];

    /// <summary>
    /// The extensions that add properties to this type.
    /// </summary>
    public IEnumerable<ExtensionAdapter> Extensions => ExtensionList;

    internal List<ExtensionAdapter> ExtensionList { get; } = [];

    /// <summary>
    /// Whether records can be created, changed or attached through the API (mutations, key inputs).
    /// </summary>
    public abstract bool ParticipatesInMutations { get; }

    /// <summary>
    /// The properties declared on the type (without the primary key), then those of its extensions.
    /// </summary>
    public virtual IEnumerable<EntityBasePropertyInfo> ApiProperties => Properties;

    internal List<EntityBasePropertyInfo> Properties { get; } = [];

    public virtual IEnumerable<FTGroupInfo> FTGroupsIncludingBase => FTGroups;

    internal List<FTGroupInfo> FTGroups { get; } = [];

    /// <summary>
    /// Whether the type has full-text fields: a full-text group or property.
    /// </summary>
    public virtual bool SupportsFullText => FTGroupsIncludingBase.Any() || ApiProperties.OfType<EntitySimplePropertyInfo>().Any(p => p.SupportsFullText);
}

/// <summary>
/// &lt;class&gt; and its subclasses.
/// </summary>
public class EntityAdapter : TypeWithPropertiesAdapter
{
    private BasePKInfo? _pk;

    internal EntityAdapter(string name, MappingFileInfo file, EntityAdapter? baseEntity) : base(name, file)
    {
        BaseEntity = baseEntity;
        baseEntity?.DerivedList.Add(this);
    }

    public EntityAdapter? BaseEntity { get; }

    public IEnumerable<EntityAdapter> DerivedEntities => DerivedList;

    internal List<EntityAdapter> DerivedList { get; } = [];

    public HbmClassApiAccess ApiAccess { get; internal set; }

    /// <summary>
    /// Whether the records are stored: only mapped entities get root query fields, connections and
    /// link resolvers.
    /// </summary>
    public bool Mapped { get; internal set; } = true;

    /// <summary>
    /// Left out of the root query and mutation fields.
    /// </summary>
    public bool Excluded { get; internal set; }

    /// <summary>
    /// A read-only view (mutable="false"): no mutation types.
    /// </summary>
    public bool IsView { get; internal set; }

    /// <summary>
    /// The primary key; derived entities have the key of their root.
    /// </summary>
    public BasePKInfo? PK
    {
        get => BaseEntity?.PK ?? _pk;
        internal set => _pk = value;
    }

    public bool HasPK => PK != null;

    public override bool ParticipatesInMutations => Mapped && !IsView;

    public IEnumerable<EntityBasePropertyInfo> ApiPropertiesIncludingBase =>
        (BaseEntity?.ApiPropertiesIncludingBase ?? []).Concat(ApiProperties).ToList();

    public override IEnumerable<FTGroupInfo> FTGroupsIncludingBase =>
        (BaseEntity?.FTGroupsIncludingBase ?? []).Concat(FTGroups).ToList();

    public override bool SupportsFullText => base.SupportsFullText || BaseEntity?.SupportsFullText == true;

    public IGqlEntityAdapter GqlEntity { get; set; } = null!;

    internal IEnumerable<EntityAdapter> GetCurrentAndDerivedFlat() => DerivedList.SelectMany(d => d.GetCurrentAndDerivedFlat()).Prepend(this);
}

/// <summary>
/// The class of a &lt;component&gt;.
/// </summary>
public class ComponentClassAdapter : TypeWithPropertiesAdapter
{
    internal ComponentClassAdapter(string name, MappingFileInfo file) : base(name, file)
    {
    }

    public override bool ParticipatesInMutations => true;

    public IGqlComponentClassAdapter GqlComponentClass { get; set; } = null!;
}

/// <summary>
/// &lt;enum&gt;: an enum of the model, the C# enum {Namespace}.{Name} in the assembly of the data
/// context interface.
/// </summary>
public class EnumAdapter : TypePartAdapter
{
    internal EnumAdapter(string name, MappingFileInfo file, bool isFlags) : base(name, file)
    {
        IsFlags = isFlags;
    }

    public bool IsFlags { get; }

    public override bool SupportsCSInterface => false;

    public IGqlEnumAdapter GqlEnum { get; set; } = null!;
}

/// <summary>
/// &lt;extension&gt;: properties added to entities (its targets) by the interface I{Name}.
/// </summary>
public class ExtensionAdapter : TypePartAdapter, IHasApiProperties
{
    internal ExtensionAdapter(string name, MappingFileInfo file) : base(name, file)
    {
    }

    public IEnumerable<EntityBasePropertyInfo> ApiProperties => Properties;

    internal List<EntityBasePropertyInfo> Properties { get; } = [];

    public IEnumerable<EntityAdapter> Targets => TargetList;

    internal List<EntityAdapter> TargetList { get; } = [];

    public IGqlExtensionAdapter GqlExtension { get; set; } = null!;
}

/// <summary>
/// A saved query (&lt;query&gt; of the mapping): a root list of its entity, with arguments.
/// </summary>
public class HqlQueryAdapter : TypeWithPropertiesAdapter
{
    internal HqlQueryAdapter(string name, MappingFileInfo file) : base(name, file)
    {
    }

    public EntityAdapter BaseEntityAdapter { get; internal set; } = null!;

    public IEnumerable<(string, Type)> Arguments { get; internal set; } = [];

    public override bool SupportsCSInterface => false;

    public override bool ParticipatesInMutations => false;

    public override IEnumerable<EntityBasePropertyInfo> ApiProperties => BaseEntityAdapter.ApiProperties;

    public override IEnumerable<FTGroupInfo> FTGroupsIncludingBase => BaseEntityAdapter.FTGroupsIncludingBase;
}

/// <summary>
/// The mapped types by full name.
/// </summary>
public class TypesRegistry
{
    private readonly Dictionary<string, TypePartAdapter> _types = [];

    internal bool TryAdd(TypePartAdapter type) => _types.TryAdd(type.FullName, type);

    internal T? Find<T>(string fullName) where T : TypePartAdapter => _types.GetValueOrDefault(fullName) as T;
}
