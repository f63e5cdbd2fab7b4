/*
 * Defines the order input classes. Each property is a nullable SortDirection, a nested order item
 * for a component or to-one link, or the _FtScore field. PropertyOwner names the interface that
 * declares each property. The FtScore attribute names IMain, a KeyRecord<long, double> whose Item2
 * holds the score, and the Join method of FullTextScores for the entity. Collection links such as
 * Orders and Lines have no order item. Notes sort by their target through a polymorphic class that
 * reuses the note filter's link methods.
 */
using Briraria.Platform.GraphQL.Services.Interfaces;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.Storage.Attributes;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Filters.Attributes;
using Briraria.Platform.Storage.Ordering;

namespace Shop;

// The order-item classes _{Type}OrderItem of the entities and the component: a sort direction per key and
// orderable property, a nested order item per component and to-one link, and the full-text score _FtScore;
// OrderByDefaultItems gives the key order.

public class _CustomerOrderItem : OrderItem, IOrderItem<ICustomer>
{
    /// <summary>
    /// A static field holding a factory: every call builds a new array and a new item, so callers
    /// never share or change one default; the default is Id ascending.
    /// </summary>
    public static Func<OrderItem[]> OrderByDefaultItems = () => [new _CustomerOrderItem { Id = SortDirection.Asc }];

    [PropertyOwner(typeof(ICustomer))] public SortDirection? Id { get; set; }
    [PropertyOwner(typeof(ICustomer))] public SortDirection? Name { get; set; }
    [PropertyOwner(typeof(ICustomer))] public SortDirection? Email { get; set; }
    [PropertyOwner(typeof(ICustomer))] public SortDirection? Tags { get; set; }
    [PropertyOwner(typeof(ICustomer))] public _AddressOrderItem? Address { get; set; }
    [PropertyOwner(typeof(ICustomer))] public _CustomerCardOrderItem? Card { get; set; }
    [PropertyOwner(typeof(ICustomerLoyalty))] public SortDirection? LoyaltyPoints { get; set; }
    [FtScore(typeof(IMain), typeof(KeyRecord<long, double>), "Item2", typeof(FullTextScores<ICustomer>), nameof(FullTextScores<ICustomer>.Join))]
    public SortDirection? _FtScore { get; set; }
}

public class _VipCustomerOrderItem : OrderItem, IOrderItem<IVipCustomer>
{
    public static Func<OrderItem[]> OrderByDefaultItems = () => [new _VipCustomerOrderItem { Id = SortDirection.Asc }];

    /// <summary>
    /// The VIP class attributes customer properties to IVipCustomer, but LoyaltyPoints still names
    /// ICustomerLoyalty.
    /// </summary>
    [PropertyOwner(typeof(IVipCustomer))] public SortDirection? Id { get; set; }
    [PropertyOwner(typeof(IVipCustomer))] public SortDirection? Name { get; set; }
    [PropertyOwner(typeof(IVipCustomer))] public SortDirection? Email { get; set; }
    [PropertyOwner(typeof(IVipCustomer))] public SortDirection? Tags { get; set; }
    [PropertyOwner(typeof(IVipCustomer))] public _AddressOrderItem? Address { get; set; }
    [PropertyOwner(typeof(IVipCustomer))] public _CustomerCardOrderItem? Card { get; set; }
    [PropertyOwner(typeof(ICustomerLoyalty))] public SortDirection? LoyaltyPoints { get; set; }
    [PropertyOwner(typeof(IVipCustomer))] public SortDirection? Discount { get; set; }
    [FtScore(typeof(IMain), typeof(KeyRecord<long, double>), "Item2", typeof(FullTextScores<IVipCustomer>), nameof(FullTextScores<IVipCustomer>.Join))]
    public SortDirection? _FtScore { get; set; }
}

/// <summary>
/// The component has no key and no OrderByDefaultItems, so it only sorts when nested in a customer
/// item.
/// </summary>
public class _AddressOrderItem : OrderItem, IOrderItem<IAddress>
{
    [PropertyOwner(typeof(IAddress))] public SortDirection? City { get; set; }
    [PropertyOwner(typeof(IAddress))] public SortDirection? Street { get; set; }
    [PropertyOwner(typeof(IAddress))] public SortDirection? Zip { get; set; }

    /// <summary>
    /// Every order input has the field _ftScore; a component has no score of its own.
    /// </summary>
    public SortDirection? _FtScore { get; set; }
}

public class _CustomerCardOrderItem : OrderItem, IOrderItem<ICustomerCard>
{
    public static Func<OrderItem[]> OrderByDefaultItems = () => [new _CustomerCardOrderItem { Id = SortDirection.Asc }];

    [PropertyOwner(typeof(ICustomerCard))] public SortDirection? Id { get; set; }
    [PropertyOwner(typeof(ICustomerCard))] public SortDirection? CardNumber { get; set; }
    /// <summary>
    /// Customer nests the customer order item, whose Card field nests this class again, so sorting
    /// can go card, customer, card.
    /// </summary>
    [PropertyOwner(typeof(ICustomerCard))] public _CustomerOrderItem? Customer { get; set; }
    [FtScore(typeof(IMain), typeof(KeyRecord<long, double>), "Item2", typeof(FullTextScores<ICustomerCard>), nameof(FullTextScores<ICustomerCard>.Join))]
    public SortDirection? _FtScore { get; set; }
}

public class _OrderOrderItem : OrderItem, IOrderItem<IOrder>
{
    public static Func<OrderItem[]> OrderByDefaultItems = () => [new _OrderOrderItem { Id = SortDirection.Asc }];

    [PropertyOwner(typeof(IOrder))] public SortDirection? Id { get; set; }
    [PropertyOwner(typeof(IOrder))] public SortDirection? Number { get; set; }
    [PropertyOwner(typeof(IOrder))] public SortDirection? Date { get; set; }
    [PropertyOwner(typeof(IOrder))] public SortDirection? Status { get; set; }
    [PropertyOwner(typeof(IOrder))] public SortDirection? Total { get; set; }
    [PropertyOwner(typeof(IOrder))] public _CustomerOrderItem? Customer { get; set; }
    /// <summary>
    /// FirstLine is a to-one link, so it can be sorted through; the Lines collection cannot.
    /// </summary>
    [PropertyOwner(typeof(IOrder))] public _OrderLineOrderItem? FirstLine { get; set; }
    [FtScore(typeof(IMain), typeof(KeyRecord<long, double>), "Item2", typeof(FullTextScores<IOrder>), nameof(FullTextScores<IOrder>.Join))]
    public SortDirection? _FtScore { get; set; }
}

public class _OrderLineOrderItem : OrderItem, IOrderItem<IOrderLine>
{
    public static Func<OrderItem[]> OrderByDefaultItems = () => [new _OrderLineOrderItem { Id = SortDirection.Asc }];

    [PropertyOwner(typeof(IOrderLine))] public SortDirection? Id { get; set; }
    [PropertyOwner(typeof(IOrderLine))] public SortDirection? Product { get; set; }
    [PropertyOwner(typeof(IOrderLine))] public SortDirection? Quantity { get; set; }
    [PropertyOwner(typeof(IOrderLine))] public SortDirection? Price { get; set; }
    /// <summary>
    /// Order nests the order item, which can nest FirstLine again, just as Card and Customer nest
    /// each other.
    /// </summary>
    [PropertyOwner(typeof(IOrderLine))] public _OrderOrderItem? Order { get; set; }
    [FtScore(typeof(IMain), typeof(KeyRecord<long, double>), "Item2", typeof(FullTextScores<IOrderLine>), nameof(FullTextScores<IOrderLine>.Join))]
    public SortDirection? _FtScore { get; set; }
}

public class _NoteOrderItem : OrderItem, IOrderItem<INote>
{
    public static Func<OrderItem[]> OrderByDefaultItems = () => [new _NoteOrderItem { Id = SortDirection.Asc }];

    [PropertyOwner(typeof(INote))] public SortDirection? Id { get; set; }
    [PropertyOwner(typeof(INote))] public SortDirection? Text { get; set; }
    /// <summary>
    /// Here Polymorphic has no arguments; the entity interfaces and link methods are on the nested
    /// class's properties.
    /// </summary>
    [Polymorphic] public _Note_TargetOrderItem? Target { get; set; }
    [FtScore(typeof(IMain), typeof(KeyRecord<long, double>), "Item2", typeof(FullTextScores<INote>), nameof(FullTextScores<INote>.Join))]
    public SortDirection? _FtScore { get; set; }
}

/// <summary>
/// Sorts notes by a property of their target: one nested order item per linked entity.
/// </summary>
public class _Note_TargetOrderItem : OrderItem
{
    /// <summary>
    /// The link methods come from the filter class, so sorting and filtering by target reach the
    /// same records.
    /// </summary>
    [Polymorphic(typeof(ICustomer), typeof(_Note_TargetQueryFilter), nameof(_Note_TargetQueryFilter.LinkedCustomers))]
    public _CustomerOrderItem? Customer { get; set; }

    [Polymorphic(typeof(IOrder), typeof(_Note_TargetQueryFilter), nameof(_Note_TargetQueryFilter.LinkedOrders))]
    public _OrderOrderItem? Order { get; set; }
}
