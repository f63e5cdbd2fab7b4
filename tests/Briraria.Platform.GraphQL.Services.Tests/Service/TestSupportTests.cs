using Briraria.Platform.GraphQL.Services.Tests.Example;
using Briraria.Platform.GraphQL.Services.TestsSupport;
using Shop;
using Xunit;
using Xunit.Sdk;

namespace Briraria.Platform.GraphQL.Services.Tests.Service;

/// <summary>
/// S2: TestExecutor, AddTestMiddlewares and AddTestDataLoadersConfiguration as a test project of a model uses them (its
/// appsettings.json beside it, here without a DataLoaders section).
/// </summary>
public class TestSupportTests
{
    [Fact]
    public async Task TestProjectOfTheModel_RunsAQueryAndChecksItsResult()
    {
        using var backend = new ShopBackend(services =>
        {
            services.AddTestMiddlewares([typeof(ICustomer).Namespace!], typeof(ICustomer).Assembly);
#pragma warning disable CS0618
            services.AddTestDataLoadersConfiguration();
#pragma warning restore CS0618
        });

        var result = await backend.Executor.ExecuteAsync("query($id: Long!) { getOrder(id: $id) { number customer { name } } }", args => args["id"] = 3L);

        await backend.Executor.ValidateResultAsync(result, """
            { "data": { "getOrder": { "number": "C-2001", "customer": { "name": "Cleo Park" } } } }
            """, Assert.Equal);
        await Assert.ThrowsAsync<EqualException>(() => backend.Executor.ValidateResultAsync(result, """{"data":{"getOrder":null}}""", Assert.Equal));
    }
}
