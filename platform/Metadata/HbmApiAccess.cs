namespace Briraria.Platform.Metadata;

/// <summary>
/// What the API may do with the records of a class (attribute api-access of &lt;class&gt;, e.g.
/// "Read, Create").
/// </summary>
[Flags]
public enum HbmClassApiAccess
{
    None = 0,
    Read = 1,
    Create = 2,
    Update = 4,
    Delete = 8,
}

/// <summary>
/// What the API may do with a property (attribute api-access of a property element). The link
/// flags apply to sets and other links: create or attach a linked record in the container of a
/// created or changed owner, delete or detach a linked record.
/// </summary>
[Flags]
public enum HbmPropertyApiAccess
{
    None = 0,
    Read = 1,
    Create = 2,
    Change = 4,
    CreateLinkContainer = 8,
    CreateLinkContainerAttach = 16,
    ChangeLinkContainerAttach = 32,
    DeleteLink = 64,
    DetachLink = 128,
}
