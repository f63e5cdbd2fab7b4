/*
 * Maps GraphQL fields of the Shop model to data-loader results over the IMain data context. Root
 * list, connection and by-key resolvers each build an IQueryable for their field and hand it to
 * Resolve. Resolve defers running the query through Resolve.Later, so each query runs only when
 * the executor collects the level's results. Linked resolvers batch their parents:
 * ResolveLinkedItem(s) or Resolve.LinkedConnection gather the keys of every parent of a level
 * under one loader name and run one fetch for all of them. Field arguments are read while the
 * field resolves and are captured in closures, because the fetch itself runs later.
 */
using System.Linq.Expressions;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Services.DataLoaders;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.GraphQL.Services.Queries;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;
using GraphQL;
using GraphQL.DataLoader;
using Microsoft.EntityFrameworkCore;

namespace Shop;

// The resolvers that the schema looks up by name: root lists and connections (_EntityListResolvers), get by key
// (_EntityByPKResolvers) and the links declared on each entity (_{Type}LinkedEntitiesResolvers).

public static class _EntityListResolvers
{
    public static IDataLoaderResult<IEnumerable<ICustomer>> ResolveCustomers(ResolverArgs args)
    {
        // The tag comes from the request's user data under ShopServices.CustomersTag, not from a
        // field argument.
        var tag = args.BaseContext.UserData.GetValueOrDefault<string, CustomerTags>(ShopServices.CustomersTag);
        // A customer passes only when it carries every flag of tag. With tag = A|B, Tags A|B|C
        // gives (A|B|C & A|B) = A|B and passes, while Tags A gives A and fails. A tag with no
        // flags set lets every customer through.
        return Resolve.List<ICustomer, _CustomerOrderItem>(args, m => m.Customers.Where(c => (c.Tags & tag) == tag));
    }

    /// <summary>
    /// Each root collection has a list form and a connection form. Both order by _{Type}OrderItem;
    /// the connection form also filters by _{Type}QueryFilter and pages according to
    /// ConnectionTypeEnum.
    /// </summary>
    public static IDataLoaderResult<PlatformConnection<ICustomer>> ResolveCustomersConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.Connection<ICustomer, _CustomerOrderItem, _CustomerQueryFilter>(args, type, m => m.Customers);

    public static IDataLoaderResult<IEnumerable<IVipCustomer>> ResolveVipCustomers(ResolverArgs args) =>
        Resolve.List<IVipCustomer, _VipCustomerOrderItem>(args, m => m.VipCustomers);

    public static IDataLoaderResult<PlatformConnection<IVipCustomer>> ResolveVipCustomersConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.Connection<IVipCustomer, _VipCustomerOrderItem, _VipCustomerQueryFilter>(args, type, m => m.VipCustomers);

    public static IDataLoaderResult<IEnumerable<ICustomerCard>> ResolveCustomerCards(ResolverArgs args) =>
        Resolve.List<ICustomerCard, _CustomerCardOrderItem>(args, m => m.CustomerCards);

    public static IDataLoaderResult<PlatformConnection<ICustomerCard>> ResolveCustomerCardsConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.Connection<ICustomerCard, _CustomerCardOrderItem, _CustomerCardQueryFilter>(args, type, m => m.CustomerCards);

    public static IDataLoaderResult<IEnumerable<IOrder>> ResolveOrders(ResolverArgs args) =>
        Resolve.List<IOrder, _OrderOrderItem>(args, m => m.Orders);

    public static IDataLoaderResult<PlatformConnection<IOrder>> ResolveOrdersConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.Connection<IOrder, _OrderOrderItem, _OrderQueryFilter>(args, type, m => m.Orders);

    public static IDataLoaderResult<IEnumerable<IOrderLine>> ResolveOrderLines(ResolverArgs args) =>
        Resolve.List<IOrderLine, _OrderLineOrderItem>(args, m => m.OrderLines);

    public static IDataLoaderResult<PlatformConnection<IOrderLine>> ResolveOrderLinesConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.Connection<IOrderLine, _OrderLineOrderItem, _OrderLineQueryFilter>(args, type, m => m.OrderLines);

    public static IDataLoaderResult<IEnumerable<INote>> ResolveNotes(ResolverArgs args) =>
        Resolve.List<INote, _NoteOrderItem>(args, m => m.Notes);

    public static IDataLoaderResult<PlatformConnection<INote>> ResolveNotesConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.Connection<INote, _NoteOrderItem, _NoteQueryFilter>(args, type, m => m.Notes);

    /// <summary>
    /// The saved query OrdersAboveTotal: the orders whose total is at least minTotal. The argument is read when the
    /// resolver runs: the request's user data holds the value of the field resolved last.
    /// </summary>
    public static IDataLoaderResult<IEnumerable<IOrder>> ResolveOrdersAboveTotal(ResolverArgs args)
    {
        // Captured by value in the closure, so the deferred query keeps this field's bound: two
        // aliased fields with minTotal 100 and 500 each keep their own.
        var minTotal = OrdersAboveTotalMinTotal(args);
        // An order whose Total equals minTotal is included, since the test is >=.
        return Resolve.List<IOrder, _OrderOrderItem>(args, m => m.Orders.Where(o => o.Total >= minTotal));
    }

    public static IDataLoaderResult<PlatformConnection<IOrder>> ResolveOrdersAboveTotalConnection(ResolverArgs args, ConnectionTypeEnum type)
    {
        // Same capture as in ResolveOrdersAboveTotal; the connection pages, counts and filters
        // only within orders at or above minTotal.
        var minTotal = OrdersAboveTotalMinTotal(args);
        return Resolve.Connection<IOrder, _OrderOrderItem, _OrderQueryFilter>(args, type, m => m.Orders.Where(o => o.Total >= minTotal));
    }

    /// <summary>
    /// The argument key is the query name and the argument name joined by a dot, the same scheme as
    /// "BigOrders.minTotal" and "FirstLine.minQuantity".
    /// </summary>
    private static decimal OrdersAboveTotalMinTotal(ResolverArgs args) =>
        args.BaseContext.GetHqlQueryArgument<decimal>("OrdersAboveTotal.minTotal");
}

/// <summary>
/// Every by-key resolver hands Resolve.ByPK a query filtered on Id. ByPK supplies the id argument
/// and takes the first match, so an unknown key yields null rather than an error.
/// </summary>
public static class _EntityByPKResolvers
{
    public static IDataLoaderResult<ICustomer?> ResolveCustomerByPK(ResolverArgs args) =>
        Resolve.ByPK(args, (m, id) => m.Customers.Where(c => c.Id == id));

    public static IDataLoaderResult<IVipCustomer?> ResolveVipCustomerByPK(ResolverArgs args) =>
        Resolve.ByPK(args, (m, id) => m.VipCustomers.Where(c => c.Id == id));

    public static IDataLoaderResult<ICustomerCard?> ResolveCustomerCardByPK(ResolverArgs args) =>
        Resolve.ByPK(args, (m, id) => m.CustomerCards.Where(c => c.Id == id));

    public static IDataLoaderResult<IOrder?> ResolveOrderByPK(ResolverArgs args) =>
        Resolve.ByPK(args, (m, id) => m.Orders.Where(o => o.Id == id));

    public static IDataLoaderResult<IOrderLine?> ResolveOrderLineByPK(ResolverArgs args) =>
        Resolve.ByPK(args, (m, id) => m.OrderLines.Where(l => l.Id == id));

    public static IDataLoaderResult<INote?> ResolveNoteByPK(ResolverArgs args) =>
        Resolve.ByPK(args, (m, id) => m.Notes.Where(n => n.Id == id));
}

public class _CustomerLinkedEntitiesResolvers : LinkedEntitiesResolvers
{
    /// <summary>
    /// The loader name "Customer.Orders" identifies the batch, and the fetch receives the ids of
    /// all collected customers in one call. c =&gt; c.Id gives each parent's key, and c =&gt;
    /// c.Orders is the parent's own navigation.
    /// </summary>
    public static IDataLoaderResult<IEnumerable<IOrder>> ResolveOrders(ResolverArgs args) =>
        ResolveLinkedItems<_Query, ICustomer, long, IOrder>(args, "Customer.Orders",
            (query, ids, context) => query.GetOrdersOfCustomersAsync(ids, context), c => c.Id, null, null, c => c.Orders);

    /// <summary>
    /// Two shapes of the same link. bySelectMany walks Customer.Orders from the collected
    /// customers, byExists filters Orders on the CustomerId foreign key, and ownerKey maps each
    /// order back to its customer so the results can be split per parent.
    /// </summary>
    public static IDataLoaderResult<PlatformConnection<IOrder>> ResolveOrdersConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.LinkedConnection<ICustomer, IOrder, _OrderOrderItem, _OrderQueryFilter>(args, type, "Customer.Orders", c => c.Id,
            (m, ids) => m.Customers.Where(c => ids.Contains(c.Id)).SelectMany(c => c.Orders),
            (m, ids) => m.Orders.Where(o => ids.Contains(((Order)o).CustomerId)),
            o => new KeyRecord<long> { Item1 = ((Order)o).CustomerId });

    /// <summary>
    /// The reverse pairing of ResolveOrders: the fetch returns cards for the customer ids, card
    /// =&gt; CustomerId keys each fetched card by its customer, and c =&gt; c.Id is the parent key
    /// it is matched against.
    /// </summary>
    public static IDataLoaderResult<ICustomerCard> ResolveCard(ResolverArgs args) =>
        ResolveLinkedItem<_Query, ICustomer, long, ICustomerCard>(args, "Customer.Card",
            (query, ids, context) => query.GetCardsOfCustomersAsync(ids, context), card => ((CustomerCard)card).CustomerId, null,
            c => c.Id, null, c => c.Card!);

    public static IDataLoaderResult<IEnumerable<IOrder>> ResolveBigOrders(ResolverArgs args)
    {
        // Captured before the loader is created; the fetch passes this value to
        // GetBigOrdersOfCustomersAsync for every customer of the batch.
        var minTotal = BigOrdersMinTotal(args);
        // As with Order.Lines, ProcessDataLoaderKey gives a loader per value of the field's
        // arguments, so customers asking for different minTotal values are not merged into one
        // fetch.
        return ResolveLinkedItems<_Query, ICustomer, long, IOrder>(args, args.ProcessDataLoaderKey("Customer.BigOrders"),
            (query, ids, context) => query.GetBigOrdersOfCustomersAsync(ids, minTotal, context), c => c.Id, null, null, null);
    }

    public static IDataLoaderResult<PlatformConnection<IOrder>> ResolveBigOrdersConnection(ResolverArgs args, ConnectionTypeEnum type)
    {
        var minTotal = BigOrdersMinTotal(args);
        // Both query shapes apply the same Total >= minTotal bound, so the page and the counts
        // agree.
        return Resolve.LinkedConnection<ICustomer, IOrder, _OrderOrderItem, _OrderQueryFilter>(args, type, "Customer.BigOrders", c => c.Id,
            (m, ids) => m.Customers.Where(c => ids.Contains(c.Id)).SelectMany(c => c.Orders.Where(o => o.Total >= minTotal)),
            (m, ids) => m.Orders.Where(o => ids.Contains(((Order)o).CustomerId) && o.Total >= minTotal),
            o => new KeyRecord<long> { Item1 = ((Order)o).CustomerId });
    }

    /// <summary>
    /// Read with the key "BigOrders.minTotal", the field name and argument name joined by a dot.
    /// </summary>
    private static decimal BigOrdersMinTotal(ResolverArgs args) => args.BaseContext.GetHqlQueryArgument<decimal>("BigOrders.minTotal");
}

public class _CustomerCardLinkedEntitiesResolvers : LinkedEntitiesResolvers
{
    /// <summary>
    /// Cards are the parents here. The fetch loads customers by id, c =&gt; c.Id keys each fetched
    /// customer, and card =&gt; CustomerId gives the id each card looks up. The loader name and
    /// fetch are the same as in _OrderLinkedEntitiesResolvers.ResolveCustomer.
    /// </summary>
    public static IDataLoaderResult<ICustomer> ResolveCustomer(ResolverArgs args) =>
        ResolveLinkedItem<_Query, ICustomerCard, long, ICustomer>(args, "Customer by id",
            (query, ids, context) => query.GetCustomersAsync(ids, context), c => c.Id, null,
            card => ((CustomerCard)card).CustomerId, null, card => card.Customer);
}

public class _OrderLinkedEntitiesResolvers : LinkedEntitiesResolvers
{
    /// <summary>
    /// Each order looks up its CustomerId, so orders of the same customer ask for the same key.
    /// </summary>
    public static IDataLoaderResult<ICustomer> ResolveCustomer(ResolverArgs args) =>
        ResolveLinkedItem<_Query, IOrder, long, ICustomer>(args, "Customer by id",
            (query, ids, context) => query.GetCustomersAsync(ids, context), c => c.Id, null,
            o => ((Order)o).CustomerId, null, o => o.Customer);

    /// <summary>
    /// The lines of the order, of at least the quantity of the custom argument minQuantity if given: a loader per
    /// value of the field's arguments.
    /// </summary>
    public static IDataLoaderResult<IEnumerable<IOrderLine>> ResolveLines(ResolverArgs args)
    {
        // Taken from user data under ShopServices.LinesMinQuantity rather than as a saved-query
        // argument, then captured for the deferred fetch.
        var minQuantity = args.BaseContext.UserData.GetValueOrDefault<string, int>(ShopServices.LinesMinQuantity);
        return ResolveLinkedItems<_Query, IOrder, long, IOrderLine>(args, args.ProcessDataLoaderKey("Order.Lines"),
            (query, ids, context) => query.GetLinesOfOrdersAsync(ids, minQuantity, context), o => o.Id, null, null, null);
    }

    /// <summary>
    /// The query property Order.FirstLine: the order's first line of at least minQuantity pieces.
    /// </summary>
    public static IDataLoaderResult<IOrderLine?> ResolveFirstLine(ResolverArgs args)
    {
        // Read with the query-argument key "FirstLine.minQuantity" and captured like the other
        // query arguments.
        var minQuantity = args.BaseContext.GetHqlQueryArgument<int>("FirstLine.minQuantity");
        // Loads the same line set as Order.Lines, but under its own loader name, then keeps the
        // line with the lowest Id. Lines with Ids 7, 3 and 9 give 3; an order with no lines gives
        // null, since MinBy of an empty sequence of a reference type returns null.
        return ResolveLinkedItems<_Query, IOrder, long, IOrderLine>(args, args.ProcessDataLoaderKey("Order.FirstLine"),
            (query, ids, context) => query.GetLinesOfOrdersAsync(ids, minQuantity, context), o => o.Id, null, null, null)
            .Then(lines => lines.MinBy(l => l.Id));
    }

    /// <summary>
    /// The paged form of Order.Lines. Lines come from the collected orders' Lines navigation, or
    /// from OrderLines by the OrderId foreign key for the counts, and each line maps back to its
    /// order through OrderId.
    /// </summary>
    public static IDataLoaderResult<PlatformConnection<IOrderLine>> ResolveLinesConnection(ResolverArgs args, ConnectionTypeEnum type) =>
        Resolve.LinkedConnection<IOrder, IOrderLine, _OrderLineOrderItem, _OrderLineQueryFilter>(args, type, "Order.Lines", o => o.Id,
            (m, ids) => m.Orders.Where(o => ids.Contains(o.Id)).SelectMany(o => o.Lines),
            (m, ids) => m.OrderLines.Where(l => ids.Contains(((OrderLine)l).OrderId)),
            l => new KeyRecord<long> { Item1 = ((OrderLine)l).OrderId });
}

public class _OrderLineLinkedEntitiesResolvers : LinkedEntitiesResolvers
{
    /// <summary>
    /// Each line looks up its OrderId, and the fetched orders are keyed by Id.
    /// </summary>
    public static IDataLoaderResult<IOrder> ResolveOrder(ResolverArgs args) =>
        ResolveLinkedItem<_Query, IOrderLine, long, IOrder>(args, "Order by id",
            (query, ids, context) => query.GetOrdersAsync(ids, context), o => o.Id, null,
            l => ((OrderLine)l).OrderId, null, l => l.Order);
}

public class _NoteLinkedEntitiesResolvers : LinkedEntitiesResolvers
{
    /// <summary>
    /// A polymorphic link keyed by the pair (TargetType, TargetId), so GetNoteTargetsAsync receives
    /// the type and the id together. The predicate singles out notes that have a TargetId; these
    /// are the only notes the key selector can build a key for, because it reads TargetId.Value.
    /// </summary>
    public static IDataLoaderResult<IKeyedEntity> ResolveTarget(ResolverArgs args) =>
        ResolveLinkedItem<_Query, INote, KeyRecord<string, long>, IKeyedEntity>(args, "Note.Target",
            (query, targets, context) => query.GetNoteTargetsAsync(targets, context),
            n => ((Note)n).TargetId != null,
            n => new KeyRecord<string, long> { Item1 = ((Note)n).TargetType!, Item2 = ((Note)n).TargetId!.Value },
            n => n.Target!);
}

/// <summary>
/// The shared steps of the resolvers above.
/// </summary>
internal static class Resolve
{
    /// <summary>
    /// Runs the fetch when the executor asks for the result, after the resolvers of the level have run, so that
    /// the queries of sibling fields do not overlap on the request's data context.
    /// </summary>
    public static IDataLoaderResult<T> Later<T>(Func<Task<T>> fetch) => new SimpleDataLoader<T>(_ => fetch()).LoadAsync();

    /// <summary>
    /// All records in key order.
    /// </summary>
    public static IDataLoaderResult<IEnumerable<T>> List<T, TOrderItem>(ResolverArgs args, Func<IMain, IQueryable<T>> records)
        where T : class
    {
        // Resolved from the request's services; the same instance both builds the query and runs
        // it.
        var main = args.GetRequiredService<IMain>();
        args.Db = main;
        var byKey = new OrderItemsContainer(typeof(TOrderItem), args.ServiceProvider);
        byKey.AddPKIfNeeded();
        // records(main) runs inside the deferred lambda, so the IQueryable is built and executed
        // only when the loader fires. AsNoTracking keeps EF Core from tracking the results.
        return Later(() => byKey.AddOrderBy(records(main)).AsNoTracking()
            .ToListAsync(args.ServiceProvider, new QueryContext<T>(args.BaseContext)).AsEnumerableTask());
    }

    public static IDataLoaderResult<PlatformConnection<T>> Connection<T, TOrderItem, TFilter>(ResolverArgs args,
        ConnectionTypeEnum type, Func<IMain, IQueryable<T>> records) where T : class, IKeyedEntity
    {
        // Built eagerly from this field's arguments, outside Later, so the paging, ordering and
        // filter values are fixed before the query runs.
        var context = ResolveConnectionContextFactory.Create(type, args, ConnectionArgs<TOrderItem, TFilter>());
        var main = args.GetRequiredService<IMain>();
        return Later(() => QueryManager.GetConnectionAsync(records(main), context, main));
    }

    /// <summary>
    /// The record of the key argument id, or null.
    /// </summary>
    public static IDataLoaderResult<T?> ByPK<T>(ResolverArgs args, Func<IMain, long, IQueryable<T>> record) where T : class
    {
        var main = args.GetRequiredService<IMain>();
        args.Db = main;
        // Read now, while the resolve context belongs to this field, and captured for the deferred
        // query.
        var id = args.ResolveContext.GetArgument<long>("id");
        // FirstOrDefaultAsync yields null when no record has the id, which matches the nullable T?
        // result.
        return Later(() => record(main, id).AsNoTracking().FirstOrDefaultAsync(args.ServiceProvider, new QueryContext<T>(args.BaseContext)));
    }

    /// <summary>
    /// A connection of the linked records of each parent, one query for the parents of a level:
    /// <paramref name="bySelectMany"/> gives the linked records of the parents (paged per parent),
    /// <paramref name="byExists"/> the same records for the counts, <paramref name="ownerKey"/> the parent's key of a
    /// linked record.
    /// </summary>
    public static IDataLoaderResult<PlatformConnection<TLinked>> LinkedConnection<TOwner, TLinked, TOrderItem, TFilter>(
        ResolverArgs args, ConnectionTypeEnum type, string link, Func<TOwner, long> ownerId,
        Func<IMain, long[], IQueryable<TLinked>> bySelectMany, Func<IMain, long[], IQueryable<TLinked>> byExists,
        Expression<Func<TLinked, KeyRecord<long>>> ownerKey) where TLinked : class, IKeyedEntity
    {
        // Holds this field's paging, ordering and filter arguments; its unique loader key becomes
        // part of the loader name below.
        var context = ResolveConnectionContextFactory.Create(type, args, ConnectionArgs<TOrderItem, TFilter>());
        var main = args.GetRequiredService<IMain>();
        // The loader name joins the link, the connection type and the context's key. Fields with
        // different paging or filters therefore get separate loaders, while parents that share
        // them share one.
        var (loaderKey, configName) = args.ProcessDataLoaderKey($"{link}|{type}|{context.GetUniqueLoaderKey()}", link);
        // Each parent loads its own key, with its id in Item1. GetOrAddBatchLoader returns the one
        // loader for this name, so the batch function runs once with the keys of every collected
        // parent.
        return args.DLContext.GetOrAddBatchLoader<KeyRecord<long>, PlatformConnection<TLinked>>(loaderKey, async (keys, _) =>
            {
                // The ids of all parents in the batch, passed to both query builders as one array.
                var ids = keys.Select(k => k.Item1).ToArray();
                // The original keys go along as well, so the manager can hand back one connection
                // per parent key.
                return await BatchingQueryManager.GetConnectionAsync(bySelectMany(main, ids), byExists(main, ids), ownerKey, keys,
                    context, main);
            }, configName: configName)
            .LoadAsync(new KeyRecord<long> { Item1 = ownerId((TOwner)args.ResolveContext.Source!) });
    }

    /// <summary>
    /// The order item type, an array of it and the filter type describe the field's ordering and
    /// filter arguments to ResolveConnectionContextFactory.
    /// </summary>
    private static ResolveConnectionContextArgs ConnectionArgs<TOrderItem, TFilter>() =>
        new(typeof(TOrderItem), typeof(TOrderItem[]), typeof(TFilter));
}
