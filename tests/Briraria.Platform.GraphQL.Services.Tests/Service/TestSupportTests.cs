/*
 * Runs the shop backend with the helpers that a model's test project uses. AddTestMiddlewares gets
 * the model's namespace and assembly, and AddTestDataLoadersConfiguration supplies the loader
 * settings. HideShippedOrders and RefuseDeletes are the query and mutation middlewares exercised
 * here. The query test also shows that ValidateResultAsync accepts a match and throws on a
 * mismatch. The mutation test shows a delete refused while an update in the same request is saved.
 */
using Briraria.Platform.GraphQL.Services.Tests.Example;
using Briraria.Platform.GraphQL.Services.TestsSupport;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Shop;
using Xunit;
using Xunit.Sdk;

namespace Briraria.Platform.GraphQL.Services.Tests.Service;

/// <summary>
/// S2: TestExecutor, AddTestMiddlewares and AddTestDataLoadersConfiguration as a test project of a model uses them (its
/// appsettings.json beside it, here without a DataLoaders section, with a query and a mutation middleware).
/// </summary>
public class TestSupportTests
{
    private static ShopBackend CreateBackend() => new(services =>
    {
        services.AddTestMiddlewares([typeof(ICustomer).Namespace!], typeof(ICustomer).Assembly);
#pragma warning disable CS0618
        services.AddTestDataLoadersConfiguration();
#pragma warning restore CS0618
    });

    [Fact]
    public async Task TestProjectOfTheModel_RunsAQueryThroughItsMiddlewareAndChecksItsResult()
    {
        using var backend = CreateBackend();

        // The variable is filled through a callback and given as a long, to match the Long! type.
        var result = await backend.Executor.ExecuteAsync(
            "query($id: Long!) { a: getOrder(id: $id) { number customer { name } } b: getOrder(id: 3) { number } }", args => args["id"] = 1L);

        // Alias b answers null: order 3 is missing from the result once the query middleware has
        // filtered the orders.
        await backend.Executor.ValidateResultAsync(result, """
            { "data": { "a": { "number": "A-1001", "customer": { "name": "Ann Lee" } }, "b": null } }
            """, Assert.Equal);
        // A wrong expectation must raise EqualException, so the passing check above means
        // something.
        await Assert.ThrowsAsync<EqualException>(() => backend.Executor.ValidateResultAsync(result, """{"data":{"a":null,"b":null}}""", Assert.Equal));
    }

    [Fact]
    public async Task MutationMiddleware_RefusesTheSaveBeforeItIsWritten()
    {
        using var backend = CreateBackend();
        // RefuseDeletes turns the delete into success false with its BusinessLogicException
        // message. The update tracks no deleted entry and succeeds.
        await backend.AssertResultAsync("""
            mutation { a: deleteOrderLine(input: {pk: {id: 1}}) { success message } b: updateOrderLine(input: {data: {id: 1, quantity: 5}}) { success } }
            """, """{"data":{"a":{"success":false,"message":"No deletes here."},"b":{"success":true}}}""");
        // All four order lines remain, so the refused delete never reached the database.
        await backend.AssertResultAsync("{ orderLines { id } }", """{"data":{"orderLines":[{"id":1},{"id":2},{"id":3},{"id":4}]}}""");
    }
}

// The middlewares named by the test project's appsettings.json.
public class HideShippedOrders : IQueryMiddleware<IOrder>
{
    /// <summary>
    /// Applied to IOrder queries, so shipped orders never reach a read such as getOrder.
    /// </summary>
    public IQueryable<IOrder> Invoke(IQueryable<IOrder> query, QueryContext<IOrder> context) =>
        query.Where(order => order.Status != OrderStatus.Shipped);
}

public class RefuseDeletes : IMutationMiddleware
{
    /// <summary>
    /// Any tracked entry in the Deleted state makes this throw; otherwise it returns a completed
    /// task and the save goes on.
    /// </summary>
    public Task InvokeAsync(IDbContext db, MutationContext context) =>
        db.ChangeTracker.Entries().Any(entry => entry.State == EntityState.Deleted)
            ? throw new BusinessLogicException("No deletes here.") : Task.CompletedTask;
}
