/*
 * Runs overlapping requests against the shop backend to show that a configured global data loader
 * is shared by requests that arrive while its waiting window is open. Loaders for Customer.Orders
 * and Customer.BigOrders get a 2000 ms window. An EF Core command interceptor counts the SQL reads
 * of the Orders table. Later requests are started after short delays so they fall inside the first
 * one's window. The counter and the loader registry are checked once all of them have finished.
 */
using System.Data.Common;
using Briraria.Platform.GraphQL.Services.DataLoaders;
using Briraria.Platform.GraphQL.Services.Tests.Example;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Shop;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Service;

/// <summary>
/// S3: the DataLoaders section of the configuration, with a global loader.
/// </summary>
public class DataLoadersTests
{
    [Fact]
    public async Task GlobalLoader_IsSharedByConcurrentRequestsForItsWaitingTime()
    {
        var orderQueries = new OrderQueryCounter();
        using var backend = new ShopBackend(services =>
        {
            // The keys index the GlobalLoaders list by position, and the section name passed must
            // match their DataLoaders prefix.
            services.AddDataLoadersConfiguration(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DataLoaders:GlobalLoaders:0:Name"] = "Customer.Orders",
                ["DataLoaders:GlobalLoaders:0:WaitingTimeMs"] = "2000",
                ["DataLoaders:GlobalLoaders:1:Name"] = "Customer.BigOrders",
                ["DataLoaders:GlobalLoaders:1:WaitingTimeMs"] = "2000",
            }).Build(), "DataLoaders");
            // The interceptor is added to the MainDbContext options, so every reader command of
            // the backend passes through it.
            services.ConfigureDbContext<MainDbContext>(options => options.AddInterceptors(orderQueries));
        });

        // The first request waits out the window of the loader it created; the others join it meanwhile and wait too.
        var first = backend.Executor.ExecuteAsync("{ getCustomer(id: 1) { orders { number } } }");
        // The 100 ms and 200 ms pauses let the first request create the loader before the others
        // arrive. Both are far below the 2000 ms window, so all three requests join one batch.
        await Task.Delay(100);
        // Each request runs on its own executor, so the loader is shared across requests and not
        // only within one.
        var second = backend.NewExecutor();
        var secondResult = second.ExecuteAsync("{ getCustomer(id: 3) { orders { number } } }");
        await Task.Delay(200);
        var third = backend.NewExecutor();
        // Customer 2 gets an empty list from the shared batch rather than from a query of its own.
        await third.ValidateResultAsync(await third.ExecuteAsync("{ getCustomer(id: 2) { orders { number } } }"),
            """{"data":{"getCustomer":{"orders":[]}}}""", Assert.Equal);
        await second.ValidateResultAsync(await secondResult,
            """{"data":{"getCustomer":{"orders":[{"number":"C-2001"}]}}}""", Assert.Equal);
        await backend.Executor.ValidateResultAsync(await first,
            """{"data":{"getCustomer":{"orders":[{"number":"A-1001"},{"number":"A-1002"}]}}}""", Assert.Equal);

        // A single read of Orders served all three customers; separate batches would raise this
        // count.
        Assert.Equal(1, orderQueries.Count);
        // After the window closes and the batch has run, the registry no longer holds the loader,
        // so a later request starts a new one.
        Assert.Empty(backend.Executor.ServiceProvider.GetRequiredService<GlobalDataLoadersRegistry>().GlobalLoaders);

        // An argument given by a variable keys the loader by its value: the same document with another value joins no loader.
        const string bigOrders = "query($m: Decimal!) { getCustomer(id: 1) { bigOrdersPg(minTotal: $m) { totalCount } } }";
        // With m = 1 customer 1 has 2 big orders, and with m = 40 only 1. A loader shared across
        // different values would give the second request the count 2.
        var all = backend.Executor.ExecuteAsync(bigOrders, new Dictionary<string, object> { ["m"] = 1m });
        await Task.Delay(100);
        await second.ValidateResultAsync(await second.ExecuteAsync(bigOrders, new Dictionary<string, object> { ["m"] = 40m }),
            """{"data":{"getCustomer":{"bigOrdersPg":{"totalCount":1}}}}""", Assert.Equal);
        await backend.Executor.ValidateResultAsync(await all, """{"data":{"getCustomer":{"bigOrdersPg":{"totalCount":2}}}}""", Assert.Equal);
    }

    private sealed class OrderQueryCounter : DbCommandInterceptor
    {
        /// <summary>
        /// A public field, so that Interlocked can take it by ref while concurrent commands run.
        /// </summary>
        public int Count;

        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData,
            InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        {
            // Matches the SQL text EF Core generates for the Orders table; commands on other
            // tables are not counted.
            if (command.CommandText.Contains("FROM \"Orders\""))
                Interlocked.Increment(ref Count);
            return base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
        }
    }
}
