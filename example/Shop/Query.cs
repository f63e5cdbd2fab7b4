/*
 * Serves batch loaders. Each method turns the incoming keys into an array, filters a set of IMain
 * with Contains, and reads the rows without tracking. Fetches by primary key return the records.
 * Fetches of children return a lookup keyed by the parent's foreign key, so a resolver can pick
 * each parent's items; a parent without children gets an empty sequence. Note targets are split by
 * entity name and gathered into one dictionary.
 */
using Briraria.Platform.GraphQL.Services.Queries;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Shop;

/// <summary>
/// The queries of the namespace (scoped): the batch fetches that the linked-entity resolvers call, each for the
/// keys of all parents of one level.
/// </summary>
public class _Query : BaseQuery
{
    private readonly IMain _main;

    /// <summary>
    /// The base class gets the IMain as DbContext and the provider; ListAsync passes that
    /// ServiceProvider on to every query.
    /// </summary>
    public _Query(IMain main, IServiceProvider serviceProvider)
    {
        _main = main;
        DbContext = main;
        ServiceProvider = serviceProvider;
    }

    public async Task<IEnumerable<ICustomer>> GetCustomersAsync(IEnumerable<long> ids, MiddlewareContextBase context)
    {
        // The array is materialized once and captured by the filter expression.
        var keys = ids.ToArray();
        return await ListAsync(_main.Customers.Where(c => keys.Contains(c.Id)), context);
    }

    public async Task<IEnumerable<IOrder>> GetOrdersAsync(IEnumerable<long> ids, MiddlewareContextBase context)
    {
        var keys = ids.ToArray();
        return await ListAsync(_main.Orders.Where(o => keys.Contains(o.Id)), context);
    }

    public async Task<IEnumerable<ICustomerCard>> GetCardsOfCustomersAsync(IEnumerable<long> customerIds, MiddlewareContextBase context)
    {
        var keys = customerIds.ToArray();
        // The cast to CustomerCard reaches CustomerId, which ICustomerCard does not declare.
        return await ListAsync(_main.CustomerCards.Where(c => keys.Contains(((CustomerCard)c).CustomerId)), context);
    }

    public async Task<ILookup<long, IOrder>> GetOrdersOfCustomersAsync(IEnumerable<long> customerIds, MiddlewareContextBase context)
    {
        var keys = customerIds.ToArray();
        return (await ListAsync(_main.Orders.Where(o => keys.Contains(((Order)o).CustomerId)), context))
            .ToLookup(o => ((Order)o).CustomerId);
    }

    /// <summary>
    /// The query property Customer.BigOrders: the customer's orders whose total is at least minTotal.
    /// </summary>
    public async Task<ILookup<long, IOrder>> GetBigOrdersOfCustomersAsync(IEnumerable<long> customerIds, decimal minTotal,
        MiddlewareContextBase context)
    {
        var keys = customerIds.ToArray();
        // For example, with minTotal 100, an order totalling 99.99 is left out; each customer's
        // qualifying orders then group under its CustomerId.
        return (await ListAsync(_main.Orders.Where(o => keys.Contains(((Order)o).CustomerId) && o.Total >= minTotal), context))
            .ToLookup(o => ((Order)o).CustomerId);
    }

    public async Task<ILookup<long, IOrderLine>> GetLinesOfOrdersAsync(IEnumerable<long> orderIds, int minQuantity,
        MiddlewareContextBase context)
    {
        var keys = orderIds.ToArray();
        // Lines with Quantity below minQuantity are dropped before grouping by OrderId.
        return (await ListAsync(_main.OrderLines.Where(l => keys.Contains(((OrderLine)l).OrderId) && l.Quantity >= minQuantity), context))
            .ToLookup(l => ((OrderLine)l).OrderId);
    }

    /// <summary>
    /// The targets of notes by (entity name, id).
    /// </summary>
    public async Task<IDictionary<KeyRecord<string, long>, IKeyedEntity>> GetNoteTargetsAsync(
        IEnumerable<KeyRecord<string, long>> targets, MiddlewareContextBase context)
    {
        // Pairs named "Customer" go to GetCustomersAsync and pairs named "Order" to
        // GetOrdersAsync; any other name is dropped. For example, ("Customer", 3) and ("Order", 9)
        // cost two queries and give two entries.
        var customers = await GetCustomersAsync(targets.Where(t => t.Item1 == nameof(Customer)).Select(t => t.Item2), context);
        var orders = await GetOrdersAsync(targets.Where(t => t.Item1 == nameof(Order)).Select(t => t.Item2), context);
        return customers.Select(c => (Key: new KeyRecord<string, long> { Item1 = nameof(Customer), Item2 = c.Id }, Target: (IKeyedEntity)c))
            .Concat(orders.Select(o => (Key: new KeyRecord<string, long> { Item1 = nameof(Order), Item2 = o.Id }, Target: (IKeyedEntity)o)))
            .ToDictionary(t => t.Key, t => t.Target);
    }

    /// <summary>
    /// AsNoTracking leaves the loaded records untracked by the context.
    /// </summary>
    private Task<List<T>> ListAsync<T>(IQueryable<T> query, MiddlewareContextBase context) where T : class =>
        query.AsNoTracking().ToListAsync(ServiceProvider, new QueryContext<T>(context));
}
