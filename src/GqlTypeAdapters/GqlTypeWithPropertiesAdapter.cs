/*
 * Wraps a type with properties for GraphQL schema generation, exposing its properties, primary
 * key, full-text groups, extensions and the GraphQL types built for it. Inheritance is walked both
 * ways: BaseEntity points up to the parent adapter, and DerivedTypes lists the children. The lists
 * of the current type with its ancestors, and of those types with their extensions, are built
 * lazily on first read and then kept, so BaseEntity must be assigned before either is read, and
 * later changes are not seen. Subclasses supply the key, the filter and order types and the
 * interface type through the abstract members.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL;
using GraphQL.Types;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters;

// Содержит информацию для генерации GraphQL-типа по EntityAdapter.
public abstract class GqlTypeWithPropertiesAdapter : GqlBaseAdapter, IGqlInterfacedTypeAdapter, IGqlRawTypeAndNamespace, IGqlInterfacedTypePartAdapter
{
  /// <summary>
  /// Holds this type followed by each ancestor reached through BaseEntity, built once on the first
  /// read of CurrentAndBaseTypes.
  /// </summary>
  private readonly Lazy<List<GqlTypeWithPropertiesAdapter>> _currentAndBaseTypes;
  private readonly Lazy<List<IGqlInterfacedTypePartAdapter>> _currentAndBaseTypesAndExtensions;

  [Obsolete]
  public abstract IEnumerable<EntityBasePropertyInfo> AvailableApiProperties { get; }

  [Obsolete]
  public abstract IEnumerable<EntityBasePropertyInfo> AvailableApiPropertiesIncludingBase { get; }

  public abstract IEnumerable<FTGroupInfo> FTGroupsIncludingBase { get; }

  public virtual IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiProperties { get; set; }

  public virtual IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiPropertiesIncludingBase { get; set; }

  [Obsolete]
  public abstract BasePKInfo PK { get; }
  public virtual GqlBasePKAdapter GqlPK { get; set; }

  /// <summary>
  /// A hard cast, so it throws InvalidCastException if BaseRaw holds any other adapter type.
  /// </summary>
  public TypeWithPropertiesAdapter RawTypeWithProperties => (TypeWithPropertiesAdapter)BaseRaw;

  public GqlEntityAdapter BaseEntity { get; set; }

  public bool ParticipatesInMutations => RawTypeWithProperties.ParticipatesInMutations;

  public abstract bool HasPK { get; }
  public abstract bool SupportsRootMutations { get; }
  public abstract Type GetFilterType(Assembly assembly);
  public abstract Type GetOrderType(Assembly assembly);
  public abstract Type GetCSInterface(Dictionary<string, Assembly> dataContextInterfaceAssemblies);

  /// <summary>
  /// Evaluated anew on each read: every raw extension's GqlExtension is cast to
  /// GqlExtensionAdapter.
  /// </summary>
  public IEnumerable<GqlExtensionAdapter> Extensions =>
    RawTypeWithProperties.Extensions.Select(e => (GqlExtensionAdapter)e.GqlExtension);

  public List<AltPKInfo> AlternativePKs => RawTypeWithProperties.AlternativePKs;

  public List<GqlTypeWithPropertiesAdapter> CurrentAndBaseTypes => _currentAndBaseTypes.Value;

  public List<IGqlInterfacedTypePartAdapter> CurrentAndBaseTypesAndExtensions => _currentAndBaseTypesAndExtensions.Value;

  public bool SupportsFullText => RawTypeWithProperties.SupportsFullText;

  #region Свойства для обобщения типов в инлайн-фрагментах

  // Тип containerа для полей, отношений, hql и множественных отношений. Слово Wide значит для "широкого" containerа с максимумом данных.
  public virtual ObjectGraphType WideClassGT { get; set; }

  // DataContainer с данными для создания объекта
  public InputObjectGraphType CreateEntityDataInputGT { get; set; }

  // DataContainer с данными для обновления объекта
  public InputObjectGraphType UpdateEntityDataInputGT { get; set; }

  #endregion Свойства для обобщения типов в инлайн-фрагментах

  /// <summary>
  /// Direct children only; GetDerivedTypesFlat walks them recursively.
  /// </summary>
  public List<GqlTypeWithPropertiesAdapter> DerivedTypes { get; set; } = [];

  public GqlTypeWithPropertiesAdapter(
    TypeWithPropertiesAdapter raw) : base(raw)
  {
    // Lazy defers the walk until first access, so a BaseEntity assigned after construction is
    // still included if set before that read.
    _currentAndBaseTypes = new Lazy<List<GqlTypeWithPropertiesAdapter>>(() => GetBaseTypes(true).ToList());
    _currentAndBaseTypesAndExtensions = new Lazy<List<IGqlInterfacedTypePartAdapter>>(GetCurrentAndBaseTypesAndExtensions);
  }

  /// <summary>
  /// All types come first, then the extensions in the same type order. For example, B with base A,
  /// where B has extension X and A has Y, gives [B, A, X, Y].
  /// </summary>
  private List<IGqlInterfacedTypePartAdapter> GetCurrentAndBaseTypesAndExtensions()
  {
    var result = new List<IGqlInterfacedTypePartAdapter>();
    result.AddRange(CurrentAndBaseTypes.Cast<IGqlInterfacedTypePartAdapter>());
    result.AddRange(CurrentAndBaseTypes.SelectMany(t => t.Extensions).Cast<IGqlInterfacedTypePartAdapter>());
    return result;
  }

  /// <summary>
  /// Depth-first pre-order and not cached. For example, A with children B and C, where B has child
  /// D, yields A, B, D, C when includeCurrent is true.
  /// </summary>
  public IEnumerable<GqlTypeWithPropertiesAdapter> GetDerivedTypesFlat(bool includeCurrent)
  {
    if (includeCurrent)
      yield return this;

    foreach (var derivedType in DerivedTypes)
    {
      foreach (var t in derivedType.GetDerivedTypesFlat(true))
      {
        yield return t;
      }
    }
  }

  /// <summary>
  /// Reuses the base's cached chain, which this method itself builds, so C deriving from B deriving
  /// from A yields C, B, A. With includeCurrent false, only the ancestors are yielded.
  /// </summary>
  public IEnumerable<GqlTypeWithPropertiesAdapter> GetBaseTypes(bool includeCurrent)
  {
    if (includeCurrent)
      yield return this;

    if (BaseEntity != null)
    {
      foreach (var t in BaseEntity.CurrentAndBaseTypes)
      {
        yield return t;
      }

    }
  }
}
