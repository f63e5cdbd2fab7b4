using System.Security.Claims;
using Briraria.Platform.Storage.Middleware.UserDataTypes;
using Microsoft.Extensions.Caching.Memory;

namespace Briraria.Platform.Storage.Middleware;

public class MiddlewareContextBase : IMiddlewareContext
{
    internal const string PolymorphicParentChildMapKey = "Briraria.Platform:PolymorphicParentChildMap";
    private const string RequestIdKey = "Briraria.Platform:RequestId";
    private const string HasCustomArgumentsKey = "Briraria.Platform:HasCustomArguments";
    private const string CallInfoKey = "Briraria.Platform:CallInfo";

    /// <summary>
    /// A context that shares <paramref name="userData"/> (a new dictionary if null) with its creator.
    /// </summary>
    public MiddlewareContextBase(ClaimsPrincipal? user, IDictionary<string, object?>? userData, IDbContext? db,
        IMemoryCache? cache, CancellationToken cancellationToken)
        : this(user, userData, db, cache, true, cancellationToken)
    {
    }

    /// <param name="shareUserData">False gives the context its own copy of <paramref name="userData"/>, so values
    /// set on it (e.g. the load-for-mutation flag) do not reach the creator's context.</param>
    public MiddlewareContextBase(ClaimsPrincipal? user, IDictionary<string, object?>? userData, IDbContext? db,
        IMemoryCache? cache, bool shareUserData, CancellationToken cancellationToken)
    {
        User = user;
        UserData = userData == null ? new Dictionary<string, object?>()
            : shareUserData ? userData
            : new Dictionary<string, object?>(userData, (userData as Dictionary<string, object?>)?.Comparer);
        Db = db;
        Cache = cache;
        CancellationToken = cancellationToken;
    }

    /// <summary>
    /// A context for one operation of <paramref name="context"/>'s request: same user, data context, cache and
    /// token, and a copy of its user data.
    /// </summary>
    protected MiddlewareContextBase(IMiddlewareContext context)
        : this(context.User, context.UserData, context.Db, (context as MiddlewareContextBase)?.Cache, false, context.CancellationToken)
    {
    }

    public ClaimsPrincipal? User { get; }

    public IDictionary<string, object?> UserData { get; }

    public IDbContext? Db { get; set; }

    public IMemoryCache? Cache { get; }

    public CancellationToken CancellationToken { get; }

    public string? GetRequestId() => UserData.TryGetValue(RequestIdKey, out var id) ? id?.ToString() : null;

    public void EnsurePolymorphicParentChildMap()
    {
        if (UserData.TryGetValue(PolymorphicParentChildMapKey, out var map) && map is List<KeyValuePair<object, object>>)
            return;

        UserData[PolymorphicParentChildMapKey] = new List<KeyValuePair<object, object>>();
    }

    public object GetPolymorphicParentChildMap() =>
        UserData.TryGetValue(PolymorphicParentChildMapKey, out var map) && map != null
            ? map
            : throw new InvalidOperationException($"Call {nameof(EnsurePolymorphicParentChildMap)} first.");

    /// <summary>
    /// Whether values of custom arguments were put into UserData for the request (stays set once set).
    /// </summary>
    public bool GetHasCustomArguments() => UserData.TryGetValue(HasCustomArgumentsKey, out var value) && value is true;

    public void SetHasCustomArguments(bool value) => UserData[HasCustomArgumentsKey] = value;

    /// <summary>
    /// Records what the current resolver call resolves for (in UserData under "Briraria.Platform:CallInfo").
    /// </summary>
    public void SetCallInfo(CallInfo callInfo) => UserData[CallInfoKey] = callInfo;
}
