using System.Linq.Expressions;
using Briraria.Platform.GraphQL.CustomResolving;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Shop;

/// <summary>
/// The shop's custom API: each [Api] method becomes a field. The queries go to _Query, or, with an entity parameter,
/// to the types of that entity; the mutations go to _Mutation, each with its {Field}Input argument and {Field}Payload;
/// a mutation method that takes the payload of an entity's standard mutations adds a field to their customData.
/// </summary>
[ApiClass(DataContextType = typeof(IMain))]
public class ShopApi(MainDbContext db, IServiceProvider services)
{
    /// <summary>
    /// The orders made on or after a date: the list ordersSince in key order and its connections ordersSincePg and
    /// ordersSinceCr, which filter, order and page it.
    /// </summary>
    [Api(Description = "The orders made on or after the date.")]
    public IQueryable<IOrder> OrdersSince(DateTime date) => db.Orders.AsNoTracking().Where(o => o.Date >= date);

    [Api(Description = "The customers who live in the city.")]
    public async Task<List<ICustomer>> CustomersInCity(string city, CancellationToken cancellationToken)
    {
        IQueryable<ICustomer> customers = db.Set<Customer>().AsNoTracking().Where(c => c.Address!.City == city).OrderBy(c => c.Name);
        return await customers.ToListAsync(cancellationToken);
    }

    [Api(Description = "The number and the total of the orders, of one status or of all.")]
    public async Task<SalesSummary> Sales(OrderStatus? status, CancellationToken cancellationToken)
    {
        var totals = await db.Set<Order>().Where(o => status == null || o.Status == status).Select(o => o.Total).ToListAsync(cancellationToken);
        return new SalesSummary { Orders = totals.Count, Total = totals.Sum() };
    }

    /// <summary>
    /// A field of the customers (of each customer type): the name to show.
    /// </summary>
    [Api(Description = "The name to show; a VIP customer's with the discount.")]
    public string DisplayName(ICustomer customer) =>
        customer is IVipCustomer vip ? $"{customer.Name} (VIP, {vip.Discount * 100:0}% off)" : customer.Name;

    /// <summary>
    /// A field of the customers, served for all customers of a level by one call.
    /// </summary>
    [Api(Description = "The total of the customer's orders.")]
    public async Task<Dictionary<ICustomer, decimal>> Spent(IEnumerable<ICustomer> customers, CancellationToken cancellationToken)
    {
        var orders = await OrdersOf(customers, o => true, cancellationToken);
        return customers.ToDictionary(c => c, c => orders[c.Id].Sum(o => o.Total));
    }

    /// <summary>
    /// A list field of the customers, served for all customers of a level by one call.
    /// </summary>
    [Api(Description = "The customer's orders that are neither shipped nor cancelled.")]
    public async Task<ILookup<ICustomer, IOrder>> OpenOrders(IEnumerable<ICustomer> customers, CancellationToken cancellationToken)
    {
        var orders = await OrdersOf(customers, o => o.Status == OrderStatus.New || o.Status == OrderStatus.Paid, cancellationToken);
        return customers.SelectMany(c => orders[c.Id], (c, o) => (Customer: c, Order: o)).ToLookup(p => p.Customer, p => p.Order);
    }

    private async Task<ILookup<long, IOrder>> OrdersOf(IEnumerable<ICustomer> customers, Expression<Func<Order, bool>> filter,
        CancellationToken cancellationToken)
    {
        var ids = customers.Select(c => c.Id).ToArray();
        var orders = await db.Set<Order>().AsNoTracking().Where(o => ids.Contains(o.CustomerId)).Where(filter).OrderBy(o => o.Id)
            .ToListAsync(cancellationToken);
        return orders.ToLookup(o => o.CustomerId, o => (IOrder)o);
    }

    /// <summary>
    /// Cancels an order that has not been shipped; a shipped one gives the business error OrderShipped.
    /// </summary>
    [Api(RequestType = RequestType.Mutation, Description = "Cancels an order that has not been shipped.")]
    public async Task<IOrder> CancelOrder(CancelOrderArgument input, CancellationToken cancellationToken)
    {
        var order = await db.Set<Order>().SingleAsync(o => o.Id == input.OrderId, cancellationToken);
        if (order.Status == OrderStatus.Shipped)
        {
            var error = new BusinessLogicException($"The order {order.Number} has been shipped.");
            error.SetCode("OrderShipped");
            throw error;
        }

        order.Status = OrderStatus.Cancelled;
        await db.SaveChangesAsync(cancellationToken);
        return order;
    }

    /// <summary>
    /// Gives a customer a new address; saved through the storage with the request's context, as the standard
    /// mutations save.
    /// </summary>
    [Api(RequestType = RequestType.Mutation, Description = "Gives the customer a new address.")]
    public async Task MoveCustomer(MoveCustomerArgument input, MiddlewareContextBase context, CancellationToken cancellationToken)
    {
        var customer = await db.Set<Customer>().SingleAsync(c => c.Id == input.CustomerId, cancellationToken);
        customer.Address = new Address { City = input.City, Street = input.Street, Zip = input.Zip };
        await context.Db!.SaveChangesAsync(services, new MutationContext(context));
    }

    /// <summary>
    /// Lowers the prices of an order's lines by a percentage and sets the order's total; gives the lines.
    /// </summary>
    [Api(RequestType = RequestType.Mutation, Description = "Lowers the prices of the order's lines by the percentage.")]
    public async Task<List<IOrderLine>> DiscountOrder(DiscountOrderArgument input, CancellationToken cancellationToken)
    {
        var order = await db.Set<Order>().Include(o => o.Lines).SingleAsync(o => o.Id == input.OrderId, cancellationToken);
        foreach (var line in order.Lines)
            line.Price = Math.Round(line.Price * (100 - input.Percent) / 100, 2);
        order.Total = order.Lines.Sum(l => l.Price * l.Quantity);
        await db.SaveChangesAsync(cancellationToken);
        return [.. order.Lines.OrderBy(l => l.Id)];
    }

    /// <summary>
    /// Ships the paid orders among the given ones; gives the given orders.
    /// </summary>
    [Api(RequestType = RequestType.Mutation, Description = "Ships the paid orders among the given ones.")]
    public async Task<IQueryable<IOrder>> ShipOrders(ShipOrdersArgument input, CancellationToken cancellationToken)
    {
        foreach (var order in await db.Set<Order>().Where(o => input.OrderIds.Contains(o.Id) && o.Status == OrderStatus.Paid).ToListAsync(cancellationToken))
            order.Status = OrderStatus.Shipped;
        await db.SaveChangesAsync(cancellationToken);
        return db.Orders.AsNoTracking().Where(o => input.OrderIds.Contains(o.Id));
    }

    /// <summary>
    /// The field orderChanges of customData on the payloads of createOrder, updateOrder and deleteOrder: whether the
    /// mutation set the order's status, and the records that the request's mutations have not found so far (with
    /// GraphQL:IsThrowNotFoundEntityError off, a record not found is skipped).
    /// </summary>
    [Api(RequestType = RequestType.Mutation, Description = "Whether the mutation set the status, and what the request did not find.")]
    public async Task<OrderChangeInfo> OrderChanges(IMutationPayload<IOrder> payload, MiddlewareContextBase context)
    {
#pragma warning disable CS0618 // the entity's IsModified, which replaces it, is not part of the platform here
        var statusSet = payload.Data != null && await context.IsPropertyExistsInMutation(payload.Data, o => o.Status);
#pragma warning restore CS0618
        return new OrderChangeInfo
        {
            StatusSet = statusSet,
            NotFound = [.. context.GetNotExistedEntities().Select(n => $"{n.EntityData.EntityType.Name} {string.Join(", ", n.EntityData.KeyValues)}")],
        };
    }
}

public class SalesSummary
{
    public int Orders { get; init; }

    public decimal Total { get; init; }
}

public class OrderChangeInfo
{
    public bool StatusSet { get; init; }

    public List<string> NotFound { get; init; } = [];
}

public class CancelOrderArgument : MutationArgument
{
    public long OrderId { get; set; }
}

public class MoveCustomerArgument : MutationArgument
{
    public long CustomerId { get; set; }

    public string? City { get; set; }

    public string? Street { get; set; }

    public string? Zip { get; set; }
}

public class DiscountOrderArgument : MutationArgument
{
    public long OrderId { get; set; }

    public decimal Percent { get; set; }
}

public class ShipOrdersArgument : MutationArgument
{
    public List<long> OrderIds { get; set; } = [];
}
