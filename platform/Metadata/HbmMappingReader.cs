/*
 * Turns hbm XML mapping files into the schema model in several passes, because elements may refer
 * to types declared later or in other files. DeclareTypes first registers every enum, class with
 * its nested subclasses, extension, saved query and component class of every file in one shared
 * TypesRegistry, and keeps each element for later. Read then takes the primary keys of root
 * entities, then the properties of entities, components and extensions, then the extension targets
 * and saved queries. Class names are resolved against the registry. Keys come before properties
 * because many-to-one and one-to-one links read the linked or owning entity's PK, and every error
 * is a BuildSchemaException naming the file.
 */
using System.Xml.Linq;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.Metadata;

/// <summary>
/// The settings of one mapping file (attributes of &lt;hibernate-mapping&gt;).
/// </summary>
internal sealed record MappingFileInfo(string Path, string Namespace, string DataContextSourceName, string ResourceType);

/// <summary>
/// The result of Read: the registry of every declared type by full name, plus the root entities,
/// component classes, enums, extensions and saved queries in the order they were declared.
/// </summary>
internal sealed record HbmModel(
    TypesRegistry Registry,
    List<EntityAdapter> RootEntities,
    List<ComponentClassAdapter> Components,
    List<EnumAdapter> Enums,
    List<ExtensionAdapter> Extensions,
    List<HqlQueryAdapter> Queries);

/// <summary>
/// Reads hbm mapping files into the model. Elements are matched by local name (any XML namespace).
/// <code>
/// &lt;hibernate-mapping namespace="Shop" data-context="Main" resource-type="Shop.ShopResources"&gt;
///   &lt;enum name="OrderStatus" /&gt;  &lt;enum name="CustomerTags" flags="true" /&gt;
///   &lt;class name="Order" api-access="Read, Create, Update, Delete" plural-name="Orders" mapped="true" excluded="false" mutable="true"&gt;
///     &lt;id name="Id" type="Int64"&gt;&lt;generator class="native" /&gt;&lt;/id&gt;  (or &lt;composite-id&gt;&lt;key-property name= type= /&gt;...)
///     &lt;discriminator column="Kind" type="String" /&gt;
///     &lt;property name="Number" type="String" not-null="true" insert= update= full-text="true" api-access= /&gt;
///     &lt;natural-id mutable="false"&gt; properties: an alternative key &lt;/natural-id&gt;
///     &lt;component name="Address" class="Address"&gt; properties &lt;/component&gt;
///     &lt;set name="Lines"&gt;&lt;key column="OrderId" /&gt;&lt;one-to-many class="OrderLine" /&gt;&lt;/set&gt;  (or &lt;many-to-many class= /&gt;)
///     &lt;many-to-one name="Customer" class="Customer" column="CustomerId" not-null="true" /&gt;
///     &lt;one-to-one name="Card" class="CustomerCard" /&gt;
///     &lt;any name="Target" id-type="Int64"&gt;&lt;meta-value value="C" class="Customer" /&gt;&lt;column name="TargetType" /&gt;&lt;column name="TargetId" /&gt;&lt;/any&gt;
///     &lt;query name="BigLines" class="OrderLine" single-row="false"&gt;&lt;query-param name="minPrice" type="Decimal" /&gt;&lt;/query&gt;
///     &lt;full-text-group name="Anything" /&gt;
///     &lt;joined-subclass name="BigOrder"&gt; ... &lt;/joined-subclass&gt;  (or subclass, union-subclass)
///   &lt;/class&gt;
///   &lt;extension name="OrderExtra" targets="Order"&gt; properties &lt;/extension&gt;
///   &lt;query name="OrdersAboveTotal" class="Order" plural-name="OrdersAboveTotal"&gt;&lt;query-param name="minTotal" type="Decimal" /&gt;&lt;/query&gt;
/// &lt;/hibernate-mapping&gt;
/// </code>
/// Class names are short names in the namespace of the file. Types are the standard names of
/// StandardHbmTypeRegistry or mapped enums. Defaults: resource-type {namespace}.{data-context}Resources;
/// class api-access all (Read only when mutable="false"; a subclass has that of its base); plural
/// name the English plural of the name (a saved query: its name); property api-access Read plus
/// Create unless insert="false" and Change unless update="false" (an id: Read, and Create when its
/// generator is "assigned"; a set: Read, Change and all link flags; one-to-one, discriminator and
/// query: Read).
/// </summary>
internal sealed class HbmMappingReader(IReadOnlySet<string>? namespaces)
{
    /// <summary>
    /// The default api-access of a &lt;set&gt;: reading, changing and every link operation.
    /// </summary>
    private const HbmPropertyApiAccess SetAccess = HbmPropertyApiAccess.Read | HbmPropertyApiAccess.Change
        | HbmPropertyApiAccess.CreateLinkContainer | HbmPropertyApiAccess.CreateLinkContainerAttach
        | HbmPropertyApiAccess.DeleteLink | HbmPropertyApiAccess.DetachLink;

    /// <summary>
    /// All three kinds are treated alike: each nested element becomes an entity derived from the
    /// enclosing class, at any depth.
    /// </summary>
    private static readonly string[] SubclassElements = ["subclass", "joined-subclass", "union-subclass"];

    /// <summary>
    /// Filled across all files of one Read and never cleared, so each Read call adds to what
    /// earlier calls collected.
    /// </summary>
    private readonly TypesRegistry _registry = new();
    private readonly List<EntityAdapter> _roots = [];
    private readonly List<ComponentClassAdapter> _components = [];
    private readonly List<EnumAdapter> _enums = [];
    private readonly List<ExtensionAdapter> _extensions = [];
    private readonly List<HqlQueryAdapter> _queries = [];

    // Read after all types are declared, so that links can be resolved.
    private readonly List<(EntityAdapter Entity, XElement Element, MappingFileInfo File)> _entityElements = [];
    /// <summary>
    /// Each entry keeps its file, so class names resolve in that file's namespace and errors name
    /// that file.
    /// </summary>
    private readonly List<(ComponentClassAdapter Component, XElement Element, MappingFileInfo File)> _componentElements = [];
    private readonly List<(ExtensionAdapter Extension, XElement Element, MappingFileInfo File)> _extensionElements = [];
    private readonly List<(HqlQueryAdapter Query, XElement Element, MappingFileInfo File)> _queryElements = [];

    /// <summary>
    /// Who declares a property: Type is the owner, Entity the owning entity (null for a component
    /// or an extension).
    /// </summary>
    private sealed record Owner(TypePartAdapter Type, EntityAdapter? Entity, MappingFileInfo File)
    {
        /// <summary>
        /// Prefix for error messages: the file path, then the owner's full name and the property,
        /// e.g. "path: Shop.Order.Customer".
        /// </summary>
        public string Describe(string property) => $"{File.Path}: {Type.FullName}.{property}";
    }

    public HbmModel Read(IEnumerable<string> files)
    {
        // Every file is declared before any is read, so a link may name a class from a file read
        // later.
        foreach (var path in files)
            DeclareTypes(path);

        // Only root entities carry <id> or <composite-id>, so subclasses are skipped here. This
        // pass must finish before the property pass, because ReadManyToOne reads linked.PK and a
        // one-to-one takes the owner's PK.
        foreach (var (entity, element, file) in _entityElements.Where(x => x.Entity.BaseEntity == null))
            entity.PK = ReadPrimaryKey(new Owner(entity, entity, file), element);

        // Subclasses are read too, but only the elements directly inside their own element; nested
        // subclass elements are not properties and are ignored by ReadProperty.
        foreach (var (entity, element, file) in _entityElements)
            ReadProperties(new Owner(entity, entity, file), element, entity.Properties, entity.FTGroups, entity.AlternativePKs);

        // A shared component class is read only from the element that declared it, the first
        // <component> of that class.
        foreach (var (component, element, file) in _componentElements)
            ReadProperties(new Owner(component, null, file), element, component.Properties, component.FTGroups, component.AlternativePKs);

        foreach (var (extension, element, file) in _extensionElements)
        {
            var owner = new Owner(extension, null, file);
            ReadProperties(owner, element, extension.Properties, null, null);
            // targets lists entity names separated by spaces, commas or semicolons: "Order,
            // Customer" gives Order and Customer.
            foreach (var target in Required(element, "targets", file).Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
            {
                var entity = ResolveEntity(target, owner, $"{file.Path}: the extension {extension.FullName}");
                extension.TargetList.Add(entity);
                entity.ExtensionList.Add(extension);
                // Extension properties are appended after the entity's own properties, which the
                // earlier pass already read, and the same property objects go to every target.
                entity.Properties.AddRange(extension.Properties);
            }
        }

        foreach (var (query, element, file) in _queryElements)
        {
            // A saved query's class names the entity it returns, and its query-param elements
            // become its arguments.
            var what = $"{file.Path}: the query {query.FullName}";
            query.BaseEntityAdapter = ResolveEntity(Required(element, "class", file), new Owner(query, null, file), what);
            query.Arguments = ReadArguments(element, file, what);
        }

        return new HbmModel(_registry, _roots, _components, _enums, _extensions, _queries);
    }

    #region Types

    private void DeclareTypes(string path)
    {
        // XDocument.Load fails on a file without a root element, so Root is present here.
        var root = XDocument.Load(path).Root!;
        // Carries only the path, for the error messages of the two required root attributes read
        // before the real settings are known.
        var temp = new MappingFileInfo(path, "", "", "");
        var ns = Required(root, "namespace", temp);
        // With a namespace filter, files of other namespaces are skipped entirely: none of their
        // types is registered, so ResolveEntity throws for links to them.
        if (namespaces != null && !namespaces.Contains(ns))
            return;

        var dataContext = Required(root, "data-context", temp);
        // resource-type defaults to the namespace and data context joined: namespace Shop with
        // data-context Main gives Shop.MainResources.
        var file = new MappingFileInfo(path, ns, dataContext, Attr(root, "resource-type") ?? $"{ns}.{dataContext}Resources");

        // Only direct children are declared here; any other element name is ignored.
        foreach (var element in root.Elements())
        {
            switch (element.Name.LocalName)
            {
                case "enum":
                    // flags defaults to false when it is absent or not a boolean.
                    var enumAdapter = new EnumAdapter(Name(element, file), file, Bool(element, "flags", false, file));
                    Register(enumAdapter, file);
                    _enums.Add(enumAdapter);
                    break;
                case "class":
                    DeclareEntity(element, file, null);
                    break;
                case "extension":
                    var extension = new ExtensionAdapter(Name(element, file), file);
                    Register(extension, file);
                    _extensions.Add(extension);
                    _extensionElements.Add((extension, element, file));
                    break;
                case "query":
                    var name = Name(element, file);
                    // A saved query's plural name defaults to its own name, not to a pluralized
                    // one.
                    var query = new HqlQueryAdapter(name, file) { PluralName = Attr(element, "plural-name") ?? name };
                    Register(query, file);
                    _queries.Add(query);
                    _queryElements.Add((query, element, file));
                    break;
            }
        }

        // A component class is declared by the first <component> of that class; later ones reuse it.
        foreach (var element in root.Descendants().Where(e => e.Name.LocalName == "component"))
        {
            // Descendants reaches components nested in classes, subclasses, natural-ids and other
            // components alike. The class defaults to the property name, the same rule
            // ReadProperty uses to find it, so <component name="Address"> and <component
            // name="Home" class="Address"> share one class.
            var className = Attr(element, "class") ?? Name(element, file);
            if (_registry.Find<ComponentClassAdapter>(MetadataNaming.GetTypeFullName(ns, className)) != null)
                continue;

            // Component classes are pluralized like entities.
            var component = new ComponentClassAdapter(className, file) { PluralName = Pluralize(className) };
            Register(component, file);
            _components.Add(component);
            _componentElements.Add((component, element, file));
        }
    }

    private void DeclareEntity(XElement element, MappingFileInfo file, EntityAdapter? baseEntity)
    {
        var name = Name(element, file);
        // A class is a view when mutable is false. The default follows the base class, so a
        // subclass of a view stays a view unless it says mutable="true".
        var isView = !Bool(element, "mutable", !(baseEntity?.IsView ?? false), file);
        var entity = new EntityAdapter(name, file, baseEntity)
        {
            Mapped = Bool(element, "mapped", true, file),
            Excluded = Bool(element, "excluded", false, file),
            IsView = isView,
            PluralName = Attr(element, "plural-name") ?? Pluralize(name),
        };
        // An explicit api-access replaces the default. The default is the base's access, else Read
        // for a view, else all four operations.
        entity.ApiAccess = Flags(element, file, baseEntity?.ApiAccess
            ?? (isView ? HbmClassApiAccess.Read : HbmClassApiAccess.Read | HbmClassApiAccess.Create | HbmClassApiAccess.Update | HbmClassApiAccess.Delete));

        Register(entity, file);
        // Only classes directly under <hibernate-mapping> become roots.
        if (baseEntity == null)
            _roots.Add(entity);
        // Added before its subclasses, so base entities precede derived ones in every later pass.
        _entityElements.Add((entity, element, file));

        foreach (var subclass in element.Elements().Where(e => SubclassElements.Contains(e.Name.LocalName)))
            DeclareEntity(subclass, file, entity);
    }

    private void Register(TypePartAdapter type, MappingFileInfo file) => _registry.TryAdd(type);

    private EntityAdapter ResolveEntity(string className, Owner owner, string what)
    {
        // The class name is combined with the namespace of the owner's file. A name that is
        // missing from the registry, or not an entity, throws with the given context.
        var fullName = MetadataNaming.GetTypeFullName(owner.File.Namespace, className);
        return _registry.Find<EntityAdapter>(fullName)
            ?? throw new BuildSchemaException($"{what} links to the class {fullName}, which is not mapped.");
    }

    #endregion

    #region Properties

    private BasePKInfo ReadPrimaryKey(Owner owner, XElement element)
    {
        // Only the first <id> or <composite-id> child counts.
        var id = element.Elements().FirstOrDefault(e => e.Name.LocalName is "id" or "composite-id")
            ?? throw new BuildSchemaException($"{owner.File.Path}: the class {owner.Type.FullName} has no <id> or <composite-id>.");

        if (id.Name.LocalName == "id")
        {
            // Without a <generator> the class counts as "assigned": generator class="native" gives
            // Read only, while no generator gives Read and Create.
            var generator = id.Elements().FirstOrDefault(e => e.Name.LocalName == "generator") is { } g ? Required(g, "class", owner.File) : "assigned";
            var access = generator == "assigned" ? HbmPropertyApiAccess.Read | HbmPropertyApiAccess.Create : HbmPropertyApiAccess.Read;
            // The single key property is never nullable.
            return new BasePKInfo([Simple<EntityIdInfo>(id, owner, Name(id, owner.File), false, Flags(id, owner.File, access))]);
        }

        var keys = new List<EntitySimplePropertyInfo>();
        // Every child of <composite-id> is taken as a key property, whatever its element name, and
        // each needs a name and a type.
        foreach (var key in id.Elements())
        {
            keys.Add(Simple<EntityKeyPropertyInfo>(key, owner, Name(key, owner.File), false,
                Flags(key, owner.File, HbmPropertyApiAccess.Read | HbmPropertyApiAccess.Create)));
        }

        return new BasePKInfo(keys);
    }

    private void ReadProperties(Owner owner, XElement element, List<EntityBasePropertyInfo> properties,
        List<FTGroupInfo>? ftGroups, List<AltPKInfo>? alternativeKeys, bool immutable = false)
    {
        foreach (var child in element.Elements())
        {
            switch (child.Name.LocalName)
            {
                case "natural-id":
                    var keyProperties = new List<EntityBasePropertyInfo>();
                    // A natural-id's properties are immutable unless it says mutable="true"; being
                    // immutable drops Change from their default access.
                    ReadProperties(owner, child, keyProperties, ftGroups, null, !Bool(child, "mutable", false, owner.File));
                    // They stay ordinary properties of the owner and also form one alternative key
                    // made of the simple ones among them.
                    properties.AddRange(keyProperties);
                    alternativeKeys?.Add(new AltPKInfo(keyProperties.OfType<EntitySimplePropertyInfo>().ToList()));
                    break;
                // Only owners that collect full-text groups take them; for an extension the
                // element falls through to ReadProperty and is ignored.
                case "full-text-group" when ftGroups != null:
                    ftGroups.Add(new FTGroupInfo { Name = Name(child, owner.File) });
                    break;
                default:
                    // Elements ReadProperty does not know, such as id, composite-id or nested
                    // subclasses, yield null and are skipped.
                    if (ReadProperty(owner, child, immutable) is { } property)
                        properties.Add(property);
                    break;
            }
        }
    }

    private EntityBasePropertyInfo? ReadProperty(Owner owner, XElement e, bool immutable)
    {
        var file = owner.File;
        switch (e.Name.LocalName)
        {
            case "discriminator":
                // Named after its column, Discriminator by default, with type String by default;
                // it is never nullable.
                return Simple<EntityHbmDiscriminator>(e, owner, Attr(e, "column") ?? "Discriminator", false,
                    Flags(e, file, HbmPropertyApiAccess.Read), Attr(e, "type") ?? "String");

            case "property":
                // Nullable unless not-null="true".
                return Simple<EntityHbmPropertyInfo>(e, owner, Name(e, file), !Bool(e, "not-null", false, file), ValueAccess(e, file, immutable));

            case "component":
                var componentName = Attr(e, "class") ?? Name(e, file);
                // The class was declared in DeclareTypes under the same class-or-name rule, so the
                // lookup finds it.
                return new ComponentPropertyInfo
                {
                    Name = Name(e, file), Namespace = file.Namespace, Owner = OwnerOf(owner), IsApiNullable = true,
                    ApiAccess = ValueAccess(e, file, immutable),
                    ComponentClass = _registry.Find<ComponentClassAdapter>(MetadataNaming.GetTypeFullName(file.Namespace, componentName))!,
                };

            case "set":
                var item = e.Elements().FirstOrDefault(x => x.Name.LocalName is "one-to-many" or "many-to-many")
                    ?? throw new BuildSchemaException($"{owner.Describe(Name(e, file))}: a <set> needs a <one-to-many> or <many-to-many>.");
                // The item element names the linked class and, by being one-to-many or
                // many-to-many, also picks the HbmSet item kind.
                var itemClass = Required(item, "class", file);
                return new EntitySetInfo
                {
                    Name = Name(e, file), Namespace = file.Namespace, Owner = OwnerOf(owner),
                    ApiAccess = Flags(e, file, SetAccess),
                    Set = new HbmSet { Item = item.Name.LocalName == "one-to-many" ? new HbmOneToMany { Class = itemClass } : new HbmManyToMany { Class = itemClass } },
                    LinkedEntity = ResolveEntity(itemClass, owner, owner.Describe(Name(e, file))),
                };

            case "many-to-one":
                return ReadManyToOne(owner, e, immutable);

            case "one-to-one":
                var otoClass = Required(e, "class", file);
                // UsedKey is the owning entity's key, and null when the owner is a component or an
                // extension.
                return new EntityOneToOneInfo
                {
                    Name = Name(e, file), Namespace = file.Namespace, Owner = OwnerOf(owner), IsApiNullable = true,
                    ApiAccess = Flags(e, file, HbmPropertyApiAccess.Read),
                    Oto = new HbmOneToOne { Class = otoClass },
                    LinkedEntity = ResolveEntity(otoClass, owner, owner.Describe(Name(e, file))),
                    UsedKey = owner.Entity?.PK,
                };

            case "any":
                return ReadAny(owner, e, immutable);

            case "query":
                var name = Name(e, file);
                var linkedClass = Required(e, "class", file);
                // A query property resolves its class like a link; single-row defaults to false.
                return new EntityHqlQueryInfo
                {
                    Name = name, Namespace = file.Namespace, Owner = OwnerOf(owner), IsApiNullable = true,
                    ApiAccess = Flags(e, file, HbmPropertyApiAccess.Read),
                    LinkedClass = linkedClass,
                    LinkedEntity = ResolveEntity(linkedClass, owner, owner.Describe(name)),
                    SingleRow = Bool(e, "single-row", false, file),
                    Arguments = ReadArguments(e, file, owner.Describe(name)),
                };

            default:
                return null;
        }
    }

    private EntityManyToOneInfo ReadManyToOne(Owner owner, XElement e, bool immutable)
    {
        var file = owner.File;
        var name = Name(e, file);
        var linked = ResolveEntity(Required(e, "class", file), owner, owner.Describe(name));
        var nullable = !Bool(e, "not-null", false, file);
        var access = ValueAccess(e, file, immutable);
        // Relies on the key pass; the foreign key columns pair with these key properties by
        // position.
        var linkedKey = linked.PK!.Properties;

        // The foreign key columns: column="..." or <column name="..."/>, by default {name}{key property}.
        var columns = Attr(e, "column") is { } column
            ? [column]
            : e.Elements().Where(c => c.Name.LocalName == "column").Select(c => Required(c, "name", file)).ToList();
        // With no column attribute and no <column> children, the names are the property name plus
        // each key name: Customer with key Id gives CustomerId, and a key (Region, Code) gives
        // CustomerRegion and CustomerCode.
        if (columns.Count == 0)
            columns = linkedKey.Select(k => name + k.Name).ToList();

        // Each column becomes a simple FK property typed like the linked key property at the same
        // index, sharing the link's nullability and access.
        return new EntityManyToOneInfo
        {
            Name = name, Namespace = file.Namespace, Owner = OwnerOf(owner), IsApiNullable = nullable, ApiAccess = access,
            Mto = new HbmManyToOne { Class = Required(e, "class", file) },
            LinkedEntity = linked,
            FKProperties = columns.Select((c, i) => Simple<EntitySimplePropertyInfo>(e, owner, c, nullable, access, linkedKey[i].HbmType.name)).ToList(),
        };
    }

    private EntityManyToAnyInfo ReadAny(Owner owner, XElement e, bool immutable)
    {
        var file = owner.File;
        var name = Name(e, file);
        var access = ValueAccess(e, file, immutable);
        var any = new HbmAny { name = name, idtype = Required(e, "id-type", file) };
        // A repeated meta-value value keeps the last class given for it.
        foreach (var metaValue in e.Elements().Where(x => x.Name.LocalName == "meta-value"))
            any.MetaValues[Required(metaValue, "value", file)] = Required(metaValue, "class", file);

        // Every class named by a meta-value must be a mapped entity.
        var classes = any.MetaValues.Values.Select(c => ResolveEntity(c, owner, owner.Describe(name))).ToList();
        // The id column is the last <column>, by default {name}Id.
        var idColumn = e.Elements().LastOrDefault(x => x.Name.LocalName == "column") is { } c ? Required(c, "name", file) : name + "Id";

        // LinkedEntities expands each class into itself and its derived classes, while
        // UniqueLinkedEntities keeps each named class once. The id property is always nullable and
        // typed by id-type.
        return new EntityManyToAnyInfo
        {
            Name = name, Namespace = file.Namespace, Owner = OwnerOf(owner), IsApiNullable = !Bool(e, "not-null", false, file), ApiAccess = access,
            Any = any,
            FKProperty = Simple<EntitySimplePropertyInfo>(e, owner, idColumn, true, access, any.idtype),
            LinkedEntities = classes.SelectMany(x => x.GetCurrentAndDerivedFlat()).ToList(),
            UniqueLinkedEntities = classes.Distinct().ToList(),
        };
    }

    /// <summary>
    /// A simple property of the element's type (attribute type unless given). Only a &lt;property&gt;
    /// may have the type of a mapped enum.
    /// </summary>
    private T Simple<T>(XElement e, Owner owner, string name, bool nullable, HbmPropertyApiAccess access, string? type = null)
        where T : EntitySimplePropertyInfo, new()
    {
        // The type parameter wins; the type attribute is required only when that parameter is
        // null.
        type ??= Required(e, "type", owner.File);
        var isStandard = StandardHbmTypeRegistry.IsStandard(type);
        // Enums are looked up only for EntityHbmPropertyInfo, so an enum type on a key,
        // discriminator or FK is rejected below as non-standard.
        var enumAdapter = !isStandard && typeof(T) == typeof(EntityHbmPropertyInfo)
            ? _registry.Find<EnumAdapter>(MetadataNaming.GetTypeFullName(owner.File.Namespace, type))
            : null;
        if (!isStandard && enumAdapter == null)
            throw new BuildSchemaException($"{owner.Describe(name)}: the type {type} is neither a standard type " +
                $"({string.Join(", ", StandardHbmTypeRegistry.Names)}) nor a mapped <enum>.");

        // An enum gets its C# name and an enum operation set chosen by nullability. Ordering is
        // off for handle and byte-array types, and full-text defaults to false.
        var property = new T
        {
            Name = name, Namespace = owner.File.Namespace, Owner = OwnerOf(owner), IsApiNullable = nullable, ApiAccess = access,
            HbmType = new HbmType { name = type },
            HbmTypeInfo = enumAdapter == null
                ? StandardHbmTypeRegistry.GetHbmTypeInfo(type, nullable)
                : new HbmTypeInfo(new CSTypeInfo(enumAdapter.Name, null),
                    StandardHbmTypeRegistry.OperationSet(nullable ? "NullableEnumOperationSet`1" : "EnumOperationSet`1"), false),
            IsOrderingSupported = !StandardHbmTypeRegistry.Handles.Contains(type) && !StandardHbmTypeRegistry.ByteArrays.Contains(type),
            SupportsFullText = Bool(e, "full-text", false, owner.File),
        };
        // Only EntityHbmPropertyInfo carries the enum adapter.
        if (property is EntityHbmPropertyInfo hbmProperty)
            hbmProperty.EnumAdapter = enumAdapter;
        return property;
    }

    private static List<(string, Type)> ReadArguments(XElement e, MappingFileInfo file, string what) =>
        e.Elements().Where(p => p.Name.LocalName == "query-param").Select(p =>
        {
            var type = Required(p, "type", file);
            // Only standard types map to a CLR type; anything else, such as a mapped enum, throws.
            var clrType = StandardHbmTypeRegistry.IsStandard(type) ? StandardHbmTypeRegistry.GetClrType(type) : null;
            return (Required(p, "name", file), clrType
                ?? throw new BuildSchemaException($"{what}: the argument type {type} is not a standard type (a handle can't be an argument)."));
        }).ToList();

    /// <summary>
    /// Every owner passed here, whether entity, component or extension, must implement
    /// IHasApiProperties, or the cast throws InvalidCastException.
    /// </summary>
    private static IHasApiProperties OwnerOf(Owner owner) => (IHasApiProperties)owner.Type;

    /// <summary>
    /// Read, Create unless insert="false", Change unless update="false" or immutable.
    /// </summary>
    private static HbmPropertyApiAccess ValueAccess(XElement e, MappingFileInfo file, bool immutable) => Flags(e, file,
        HbmPropertyApiAccess.Read
        | (Bool(e, "insert", true, file) ? HbmPropertyApiAccess.Create : 0)
        | (Bool(e, "update", !immutable, file) ? HbmPropertyApiAccess.Change : 0));

    #endregion

    #region Attributes

    /// <summary>
    /// The value is trimmed, and an empty or blank value counts as absent, so name=" " fails
    /// Required.
    /// </summary>
    private static string? Attr(XElement e, string name) => e.Attribute(name)?.Value.Trim() is { Length: > 0 } value ? value : null;

    /// <summary>
    /// The message names the element and, when it has one, its name attribute, e.g. &lt;property
    /// name="Total"&gt; needs the attribute type.
    /// </summary>
    private static string Required(XElement e, string name, MappingFileInfo file) =>
        Attr(e, name) ?? throw new BuildSchemaException($"{file.Path}: <{e.Name.LocalName}{(Attr(e, "name") is { } n ? $" name=\"{n}\"" : "")}> needs the attribute {name}.");

    private static string Name(XElement e, MappingFileInfo file) => Required(e, "name", file);

    /// <summary>
    /// bool.TryParse accepts true or false in any letter case; a missing value or another value
    /// such as "yes" gives the default.
    /// </summary>
    private static bool Bool(XElement e, string name, bool defaultValue, MappingFileInfo file) =>
        bool.TryParse(Attr(e, name), out var value) ? value : defaultValue;

    /// <summary>
    /// The api-access attribute: flag names separated by commas, spaces or |.
    /// </summary>
    private static TFlags Flags<TFlags>(XElement e, MappingFileInfo file, TFlags defaultValue) where TFlags : struct, Enum
    {
        if (Attr(e, "api-access") is not { } value)
            return defaultValue;

        var names = value.Split([',', ' ', '|'], StringSplitOptions.RemoveEmptyEntries);
        // "Read, Create | Update" becomes "Read,Create,Update" and parses case-insensitively, and
        // an unknown name makes Enum.Parse throw. The parsed value replaces the default rather
        // than adding to it.
        return Enum.Parse<TFlags>(string.Join(",", names), true);
    }

    /// <summary>
    /// English plural: Category gives Categories, Day gives Days, Box gives Boxes, Batch gives
    /// Batches and Order gives Orders. A bare "y" takes the last branch and gives "ys".
    /// </summary>
    private static string Pluralize(string name) =>
        name.EndsWith('y') && name.Length > 1 && !"aeiou".Contains(char.ToLowerInvariant(name[^2])) ? name[..^1] + "ies"
        : name.EndsWith('s') || name.EndsWith('x') || name.EndsWith('z') || name.EndsWith("ch") || name.EndsWith("sh") ? name + "es"
        : name + "s";

    #endregion
}
