using GraphQL.SystemTextJson;
using System.Security.Claims;

namespace Briraria.Platform.GraphQL.Services.Common;

/// <summary>
/// Provides quick access to the known keys of a GraphQL execution <see cref="ObjectDictionary">UserContext</see>.
/// </summary>
public class ExecutionUserContextAccessor
{
    /// <summary>
    /// The dictionary is shared with the GraphQL execution, so setters write straight into the
    /// request's context.
    /// </summary>
    private IDictionary<string, object?> _userContext;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExecutionUserContextAccessor"/> class for a specified context.
    /// </summary>
    /// <param name="userContext">The execution <see cref="ObjectDictionary">UserContext</see> that is accessed.</param>
    /// <exception cref="ArgumentNullException"><paramref name="userContext"/> is <see langword="null"/>.</exception>
    public ExecutionUserContextAccessor(IDictionary<string, object?> userContext)
    {
        if (userContext is null)
            throw new ArgumentNullException(nameof(userContext));
        _userContext = userContext;
    }

    /// <summary>
    /// Initializes a new instance .
    /// </summary>
    /// <param name="context">The context whose execution <see cref="ObjectDictionary">UserContext</see> is accessed.</param>
    /// <exception cref="ArgumentNullException">The user context of <paramref name="context"/> is <see langword="null"/>.</exception>
    public ExecutionUserContextAccessor(global::GraphQL.IResolveFieldContext context) : this(context.UserContext)
    {
        
    }

    /// <summary>
    /// Provides access for the top dictionary.
    /// </summary>
    public IDictionary<string, object?>? UserData
    {
        // The indexer throws KeyNotFoundException when the key was never set; a value of another
        // type yields null.
        get { return _userContext["UserData"] as IDictionary<string, object?>; }
        set { _userContext["UserData"] = value; }
    }

    public IServiceProvider? ServiceProvider
    {
        get { return _userContext["ServiceProvider"] as IServiceProvider; }
        set { _userContext["ServiceProvider"] = value; }
    }

    public ClaimsPrincipal? User
    {
        get { return _userContext["User"] as ClaimsPrincipal; }
        set { _userContext["User"] = value; }
    }
}
