namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes;

/// <summary>
/// Defines how the number of loaded relation items compares to the total available in the database.
/// This metadata is used by GraphQL clients to control pagination behavior.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>
/// <description><see cref="Equal"/> – All related items are already loaded into memory. 
/// No additional data needs to be fetched for this property.</description>
/// </item>
/// <item>
/// <description><see cref="Greater"/> – More related items exist in the database than what's currently loaded. 
/// Pagination is required to fetch the remaining items.</description>
/// </item>
/// </list>
/// </remarks>
public enum PlatformRelationLoadedCountToTotal
{
    /// <summary>
    /// The loaded count of related items equals the total count available in the database.
    /// No further paging is necessary for this relation.
    /// </summary>
    Equal,

    /// <summary>
    /// There are more related items in the database than have been loaded so far.
    /// Client code should use paging arguments to fetch additional items if needed.
    /// </summary>
    Greater,

    /// <summary>
    /// It is not known how the loaded count of related items compares to the total.
    /// </summary>
    Unknown
}
