/*
 * Base GraphQL wrapper around a property description. Name, owner, namespace and nullability are
 * read straight from the wrapped info, while every permission flag derives from ApiAccess, so a
 * subclass that redefines CanCreate or CanChange also shifts all the flags built on them.
 */
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;

public abstract class GqlBasePropertyAdapter<TProperty> : IGqlBasePropertyAdapter<TProperty> where TProperty : EntityBasePropertyInfo
{
  public TProperty BasePropertyInfo { get; }
  public virtual bool IsApiNullable => BasePropertyInfo.IsApiNullable;
  public virtual string Name => BasePropertyInfo.Name;
  public IHasApiProperties Owner => BasePropertyInfo.Owner;
  public string Namespace => BasePropertyInfo.Namespace;
  public HbmPropertyApiAccess? OverriddenApiAccess { get; set; }
  /// <summary>
  /// When non-null, the override replaces the wrapped value entirely; the flags are not merged.
  /// </summary>
  public virtual HbmPropertyApiAccess ApiAccess => OverriddenApiAccess ?? BasePropertyInfo.ApiAccess;
  public virtual bool CanRead => ApiAccess.HasFlag(HbmPropertyApiAccess.Read);
  /// <summary>
  /// Change also grants creation, so an access value with only Change still makes CanCreate true.
  /// </summary>
  public virtual bool CanCreate => ApiAccess.HasFlag(HbmPropertyApiAccess.Create) || ApiAccess.HasFlag(HbmPropertyApiAccess.Change);
  public virtual bool CanChange => ApiAccess.HasFlag(HbmPropertyApiAccess.ChangeLinkContainerAttach) || ApiAccess.HasFlag(HbmPropertyApiAccess.Change);
  /// <summary>
  /// By default, link-level and field-level checks just mirror CanCreate or CanChange; set
  /// properties redefine them.
  /// </summary>
  public virtual bool CanCreateLinkToCreateContainer => CanCreate;
  public virtual bool CanCreateLinkToMutateContainer => CanChange;
  public virtual bool CanAttachLinkToCreateContainer => CanCreate;
  public virtual bool CanAttachLinkToMutateContainer => CanChange;
  public virtual bool CanDeleteLink => CanChange;
  public virtual bool CanDetachLink => CanChange;
  public virtual bool CanUpdateLink => CanChange;
  public virtual bool FieldIsCreating => CanCreate;
  public virtual bool FieldIsUpdating => CanChange;

  public GqlBasePropertyAdapter(TProperty basePropertyInfo)
  {
    BasePropertyInfo = basePropertyInfo;
  }
}
