namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// What filter and order translation may need from the request: its service provider.
/// </summary>
public class ProviderArgs(IServiceProvider serviceProvider)
{
    public IServiceProvider ServiceProvider { get; } = serviceProvider;
}
