/*
 * Defines the filter input classes. Each one derives from QueryFilter over an entity interface.
 * Its And and Or arrays hold filters of the same class, so conditions can nest to any depth.
 * Scalar fields use operation sets. Links use a nested filter class, an XToOneOperationSet or a
 * CollectionOperationSet over the linked entity's filter. The many-to-any link Note.Target has a
 * class of its own. Its Polymorphic attributes name a static method that builds the expression
 * from a note to its linked records. The order-item classes reuse those same methods.
 */
using System.Linq.Expressions;
using Briraria.Platform.GraphQL.Services.Interfaces;
using Briraria.Platform.Storage.Attributes;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.OperationSets;
using Microsoft.Extensions.DependencyInjection;

namespace Shop;

// The filter classes _{Type}QueryFilter of the entities and the component: a property per filter field
// (And, Or, the key, every readable property with an operation set, links and full-text groups); an extension's
// property names its interface by [PropertyOwner].

public class _CustomerQueryFilter : QueryFilter<ICustomer>, IQueryFilter<ICustomer>
{
    public _CustomerQueryFilter[]? And { get; set; }
    public _CustomerQueryFilter[]? Or { get; set; }
    public LongOperationSet? Id { get; set; }
    public StringOperationSet? Name { get; set; }
    public NullableStringOperationSet? Email { get; set; }
    public EnumOperationSet<CustomerTags>? Tags { get; set; }
    public _AddressQueryFilter? Address { get; set; }
    public CollectionOperationSet<_OrderQueryFilter>? Orders { get; set; }
    public XToOneOperationSet<_CustomerCardQueryFilter>? Card { get; set; }
    /// <summary>
    /// BigOrders takes the same order filter as Orders, so both links accept identical conditions.
    /// </summary>
    public CollectionOperationSet<_OrderQueryFilter>? BigOrders { get; set; }
    [PropertyOwner(typeof(ICustomerLoyalty))] public LongOperationSet? LoyaltyPoints { get; set; }
    public FTGroupOperationSet? Anything { get; set; }
}

/// <summary>
/// This class does not derive from _CustomerQueryFilter; it repeats every customer field and adds
/// Discount, so a field added to one class has to be added to the other by hand.
/// </summary>
public class _VipCustomerQueryFilter : QueryFilter<IVipCustomer>, IQueryFilter<IVipCustomer>
{
    public _VipCustomerQueryFilter[]? And { get; set; }
    public _VipCustomerQueryFilter[]? Or { get; set; }
    public LongOperationSet? Id { get; set; }
    public StringOperationSet? Name { get; set; }
    public NullableStringOperationSet? Email { get; set; }
    public EnumOperationSet<CustomerTags>? Tags { get; set; }
    public _AddressQueryFilter? Address { get; set; }
    public CollectionOperationSet<_OrderQueryFilter>? Orders { get; set; }
    public XToOneOperationSet<_CustomerCardQueryFilter>? Card { get; set; }
    public CollectionOperationSet<_OrderQueryFilter>? BigOrders { get; set; }
    [PropertyOwner(typeof(ICustomerLoyalty))] public LongOperationSet? LoyaltyPoints { get; set; }
    public DecimalOperationSet? Discount { get; set; }
    public FTGroupOperationSet? Anything { get; set; }
}

/// <summary>
/// The Address component has no key field and no full-text group; it is reached only through a
/// customer's Address property.
/// </summary>
public class _AddressQueryFilter : QueryFilter<IAddress>, IQueryFilter<IAddress>
{
    public _AddressQueryFilter[]? And { get; set; }
    public _AddressQueryFilter[]? Or { get; set; }
    public NullableStringOperationSet? City { get; set; }
    public NullableStringOperationSet? Street { get; set; }
    public NullableStringOperationSet? Zip { get; set; }
}

public class _CustomerCardQueryFilter : QueryFilter<ICustomerCard>, IQueryFilter<ICustomerCard>
{
    public _CustomerCardQueryFilter[]? And { get; set; }
    public _CustomerCardQueryFilter[]? Or { get; set; }
    public LongOperationSet? Id { get; set; }
    public StringOperationSet? CardNumber { get; set; }
    /// <summary>
    /// Customer links back to the customer filter, whose Card field links here again, so input can
    /// nest customer, card, customer and so on.
    /// </summary>
    public XToOneOperationSet<_CustomerQueryFilter>? Customer { get; set; }
}

public class _OrderQueryFilter : QueryFilter<IOrder>, IQueryFilter<IOrder>
{
    public _OrderQueryFilter[]? And { get; set; }
    public _OrderQueryFilter[]? Or { get; set; }
    public LongOperationSet? Id { get; set; }
    public StringOperationSet? Number { get; set; }
    public DateTimeOperationSet? Date { get; set; }
    public EnumOperationSet<OrderStatus>? Status { get; set; }
    public DecimalOperationSet? Total { get; set; }
    public XToOneOperationSet<_CustomerQueryFilter>? Customer { get; set; }
    public CollectionOperationSet<_OrderLineQueryFilter>? Lines { get; set; }
    public XToOneOperationSet<_OrderLineQueryFilter>? FirstLine { get; set; }
}

public class _OrderLineQueryFilter : QueryFilter<IOrderLine>, IQueryFilter<IOrderLine>
{
    public _OrderLineQueryFilter[]? And { get; set; }
    public _OrderLineQueryFilter[]? Or { get; set; }
    public LongOperationSet? Id { get; set; }
    public StringOperationSet? Product { get; set; }
    public LongOperationSet? Quantity { get; set; }
    public DecimalOperationSet? Price { get; set; }
    public XToOneOperationSet<_OrderQueryFilter>? Order { get; set; }
}

public class _NoteQueryFilter : QueryFilter<INote>, IQueryFilter<INote>
{
    public _NoteQueryFilter[]? And { get; set; }
    public _NoteQueryFilter[]? Or { get; set; }
    public LongOperationSet? Id { get; set; }
    public StringOperationSet? Text { get; set; }
    /// <summary>
    /// Target is a plain filter class rather than an operation set; its properties choose the
    /// linked entity.
    /// </summary>
    public _Note_TargetQueryFilter? Target { get; set; }
}

/// <summary>
/// The filter of the many-to-any link Note.Target: a set operation per linked entity, over the records that the
/// note links to (one or none).
/// </summary>
public class _Note_TargetQueryFilter : QueryFilter<INote>
{
    /// <summary>
    /// Unlike the other classes, this one has Or but no And, and it does not implement
    /// IQueryFilter&lt;INote&gt;.
    /// </summary>
    public _Note_TargetQueryFilter[]? Or { get; set; }

    /// <summary>
    /// The attribute names the linked entity interface, this class, and the method on it that gives
    /// the note's linked records of that entity.
    /// </summary>
    [Polymorphic(typeof(ICustomer), typeof(_Note_TargetQueryFilter), nameof(LinkedCustomers))]
    public CollectionOperationSet<_CustomerQueryFilter>? Customer { get; set; }

    [Polymorphic(typeof(IOrder), typeof(_Note_TargetQueryFilter), nameof(LinkedOrders))]
    public CollectionOperationSet<_OrderQueryFilter>? Order { get; set; }

    /// <summary>
    /// Resolves IMain from the given provider and returns an unevaluated expression from a note to
    /// the customers whose Id equals its TargetCustomerId. For a note with TargetCustomerId 7, the
    /// expression selects the customer with Id 7. The cast to Note reaches the foreign key, which
    /// INote does not declare.
    /// </summary>
    public static LambdaExpression LinkedCustomers(IServiceProvider services)
    {
        var main = services.GetRequiredService<IMain>();
        Expression<Func<INote, IQueryable<ICustomer>>> linked = n =>
            main.Customers.Where(c => c.Id == ((Note)n).TargetCustomerId);
        return linked;
    }

    public static LambdaExpression LinkedOrders(IServiceProvider services)
    {
        var main = services.GetRequiredService<IMain>();
        // Same pattern as LinkedCustomers, matching orders on TargetOrderId; main is captured in
        // the expression, so the query runs against the IMain taken from services.
        Expression<Func<INote, IQueryable<IOrder>>> linked = n =>
            main.Orders.Where(o => o.Id == ((Note)n).TargetOrderId);
        return linked;
    }
}
