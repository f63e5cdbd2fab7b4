using System.Security.Claims;

namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// The per-request state that storage operations run with: the user, the request's user data, the data context
/// and the cancellation token.
/// </summary>
public interface IMiddlewareContext
{
    ClaimsPrincipal? User { get; }

    /// <summary>
    /// Values of the request shared by the code that handles it (keys are prefixed by their owner, e.g.
    /// "Briraria.Platform:").
    /// </summary>
    IDictionary<string, object?> UserData { get; }

    IDbContext? Db { get; set; }

    CancellationToken CancellationToken { get; }

    /// <summary>
    /// The id of the request, as the host stored it in UserData under "Briraria.Platform:RequestId"; null if none.
    /// </summary>
    string? GetRequestId();

    /// <summary>
    /// Creates the map of (owner, linked record) pairs of polymorphic links made by a mutation, if absent.
    /// </summary>
    void EnsurePolymorphicParentChildMap();

    /// <summary>
    /// The map created by <see cref="EnsurePolymorphicParentChildMap"/>: a List&lt;KeyValuePair&lt;object, object&gt;&gt;.
    /// </summary>
    object GetPolymorphicParentChildMap();
}
