/*
 * Wraps a set property for GraphQL and replaces the base access rules with link-level ones. Each
 * container link operation needs its own flag plus CanCreate or CanChange, while detach, delete
 * and update each depend on a single flag.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;

public class GqlSetPropertyAdapter : GqlBasePropertyAdapter<EntitySetInfo>
{
  public HbmSet Set => BasePropertyInfo.Set;
  public EntityAdapter LinkedEntity => BasePropertyInfo.LinkedEntity;

  /// <summary>
  /// Reduces to Create set or ChangeLinkContainerAttach unset. For example, with neither flag set,
  /// both CanCreate and CanChange are true; with only ChangeLinkContainerAttach set, CanCreate is
  /// false.
  /// </summary>
  public override bool CanCreate =>
    ApiAccess.HasFlag(HbmPropertyApiAccess.Create) ||
    (!ApiAccess.HasFlag(HbmPropertyApiAccess.Create) && !ApiAccess.HasFlag(HbmPropertyApiAccess.ChangeLinkContainerAttach));

  /// <summary>
  /// Reduces to ChangeLinkContainerAttach set or Create unset, which mirrors CanCreate.
  /// </summary>
  public override bool CanChange =>
    ApiAccess.HasFlag(HbmPropertyApiAccess.ChangeLinkContainerAttach) ||
    (!ApiAccess.HasFlag(HbmPropertyApiAccess.Create) && !ApiAccess.HasFlag(HbmPropertyApiAccess.ChangeLinkContainerAttach));

  public override bool CanCreateLinkToCreateContainer => ApiAccess.HasFlag(HbmPropertyApiAccess.CreateLinkContainer) && CanCreate;
  public override bool CanCreateLinkToMutateContainer => ApiAccess.HasFlag(HbmPropertyApiAccess.CreateLinkContainer) && CanChange;
  public override bool CanAttachLinkToCreateContainer => ApiAccess.HasFlag(HbmPropertyApiAccess.CreateLinkContainerAttach) && CanCreate;
  public override bool CanAttachLinkToMutateContainer => ApiAccess.HasFlag(HbmPropertyApiAccess.CreateLinkContainerAttach) && CanChange;

  /// <summary>
  /// These ignore CanChange, so each link operation is allowed by its own flag alone.
  /// </summary>
  public override bool CanDetachLink => ApiAccess.HasFlag(HbmPropertyApiAccess.DetachLink);
  public override bool CanDeleteLink => ApiAccess.HasFlag(HbmPropertyApiAccess.DeleteLink);
  public override bool CanUpdateLink => ApiAccess.HasFlag(HbmPropertyApiAccess.Change);

  /// <summary>
  /// The field appears in create input when any creating link operation is allowed, and in update
  /// input when any mutating link operation is.
  /// </summary>
  public override bool FieldIsCreating => CanCreateLinkToCreateContainer || CanAttachLinkToCreateContainer;
  public override bool FieldIsUpdating => CanCreateLinkToMutateContainer || CanAttachLinkToMutateContainer || CanDetachLink || CanDeleteLink || CanUpdateLink;

  public GqlSetPropertyAdapter(EntitySetInfo basePropertyInfo) : base(basePropertyInfo)
  {
  }
}
