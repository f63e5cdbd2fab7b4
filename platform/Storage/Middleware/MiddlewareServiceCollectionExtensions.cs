using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Briraria.Platform.Storage.Middleware;

public static class MiddlewareServiceCollectionExtensions
{
    /// <summary>
    /// Registers the middleware configured in <paramref name="configuration"/> under <paramref name="sectionKey"/>
    /// for a context type (the open <c>QueryContext&lt;&gt;</c>, closed per interface, or <c>MutationContext</c>)
    /// and the entity or data-context interfaces it serves.
    /// <para>
    /// The section is a list of type names (as <see cref="Type.GetType(string)"/> takes them), in the order they run.
    /// For <c>QueryContext&lt;&gt;</c> each type that is an <see cref="IQueryMiddleware{TEntity}"/> of an interface
    /// (a generic type definition closed over it) serves that interface's queries; for <c>MutationContext</c> each
    /// type is an <see cref="IMutationMiddleware"/> of every save.
    /// </para>
    /// </summary>
    public static void AddMiddleware(this IServiceCollection services, IConfiguration configuration, string sectionKey,
        Type contextType, Type[] interfaces)
    {
        foreach (var type in configuration.GetSection(sectionKey).GetChildren().Select(item => Type.GetType(item.Value!, true)!))
        {
            if (contextType == typeof(MutationContext))
                services.TryAddEnumerable(ServiceDescriptor.Transient(typeof(IMutationMiddleware), type));
            else
                foreach (var entityInterface in interfaces)
                {
                    var middlewareType = type.IsGenericTypeDefinition ? type.MakeGenericType(entityInterface) : type;
                    var serviceType = typeof(IQueryMiddleware<>).MakeGenericType(entityInterface);
                    if (serviceType.IsAssignableFrom(middlewareType))
                        services.TryAddEnumerable(ServiceDescriptor.Transient(serviceType, middlewareType));
                }
        }
    }
}
