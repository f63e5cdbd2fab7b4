using Briraria.Platform.GraphQL.Services.TestsSupport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Shop;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Example;

/// <summary>
/// The example back end as the program joins it (ShopServices.AddShop), on an own in-memory SQLite database with
/// the example's seed; kept while the fixture lives.
/// </summary>
public sealed class ShopBackend : IDisposable
{
    private readonly SqliteConnection _keepAlive;
    private readonly ServiceProvider _services;
    private readonly IServiceScope _scope;

    /// <param name="configure">Changes the services after AddShop (e.g. options, event handlers).</param>
    public ShopBackend(Action<IServiceCollection>? configure = null)
    {
        var connectionString = $"Data Source=shop-{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        _keepAlive = new SqliteConnection(connectionString);
        _keepAlive.Open();
        var services = new ServiceCollection().AddShop(connectionString);
        configure?.Invoke(services);
        _services = services.BuildServiceProvider();
        _scope = _services.CreateScope();
        ShopServices.CreateDatabase(_scope.ServiceProvider);
        Executor = new TestExecutor(_scope.ServiceProvider);
    }

    public TestExecutor Executor { get; }

    /// <summary>
    /// Runs the query and compares its result with the expected JSON.
    /// </summary>
    public async Task AssertResultAsync(string query, string expected)
    {
        var result = await Executor.ExecuteAsync(query);
        await Executor.ValidateResultAsync(result, expected, (e, a) => Assert.Equal(e, a));
    }

    public void Dispose()
    {
        _scope.Dispose();
        _services.Dispose();
        _keepAlive.Dispose();
    }
}
