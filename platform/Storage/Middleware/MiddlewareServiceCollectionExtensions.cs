using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Middleware;

public static class MiddlewareServiceCollectionExtensions
{
    /// <summary>
    /// Registers the middleware configured in <paramref name="configuration"/> under <paramref name="sectionKey"/>
    /// for a context type (the open <c>QueryContext&lt;&gt;</c>, closed per interface, or <c>MutationContext</c>)
    /// and the entity or data-context interfaces it serves.
    /// <para>
    /// This storage has no configurable middleware: queries run as built (with the rewriting of
    /// <c>EFCompare</c> calls) and saves as described at <see cref="DbContextMiddlewareExtensions.SaveChangesAsync"/>,
    /// with the context's cancellation token, for every interface alike. So there is nothing to register, and the
    /// call is kept for hosts written against this registration.
    /// </para>
    /// </summary>
    public static void AddMiddleware(this IServiceCollection services, IConfiguration configuration, string sectionKey,
        Type contextType, Type[] interfaces)
    {
    }
}
