namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// The context of saving the changes of one mutation, with its own copy of the request's user data (the polymorphic
/// parent-child map in it is the same list).
/// </summary>
public class MutationContext : MiddlewareContextBase
{
    public MutationContext(IMiddlewareContext context) : base(context)
    {
    }
}
