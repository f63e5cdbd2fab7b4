using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;

namespace Shop;

// The data contracts of the model (Model/Shop.hbm.xml): one interface per entity, component and extension, named
// I{Name}, and the model's enums. The data-context interface IMain (data context Main) gives the entity sets.

public interface IMain : IDbContext
{
    IQueryable<ICustomer> Customers { get; }
    IQueryable<IVipCustomer> VipCustomers { get; }
    IQueryable<ICustomerCard> CustomerCards { get; }
    IQueryable<IOrder> Orders { get; }
    IQueryable<IOrderLine> OrderLines { get; }
    IQueryable<INote> Notes { get; }
}

public enum OrderStatus
{
    New,
    Paid,
    Shipped,
    Cancelled,
}

[Flags]
public enum CustomerTags
{
    None = 0,
    Regular = 1,
    Wholesale = 2,
    Newsletter = 4,
}

public interface ICustomer : IKeyedEntity
{
    long Id { get; }
    string Name { get; }
    string? Email { get; }
    CustomerTags Tags { get; }
    Handle Photo { get; }
    IAddress? Address { get; }
    IEnumerable<IOrder> Orders { get; }
    ICustomerCard? Card { get; }
}

public interface IVipCustomer : ICustomer
{
    decimal Discount { get; }
}

/// <summary>
/// The extension CustomerLoyalty of Customer.
/// </summary>
public interface ICustomerLoyalty
{
    int LoyaltyPoints { get; }
}

public interface IAddress
{
    string? City { get; }
    string? Street { get; }
    string? Zip { get; }
}

public interface ICustomerCard : IKeyedEntity
{
    long Id { get; }
    string CardNumber { get; }
    ICustomer Customer { get; }
}

public interface IOrder : IKeyedEntity
{
    long Id { get; }
    string Number { get; }
    DateTime Date { get; }
    OrderStatus Status { get; }
    decimal Total { get; }
    ICustomer Customer { get; }
    IEnumerable<IOrderLine> Lines { get; }
}

public interface IOrderLine : IKeyedEntity
{
    long Id { get; }
    string Product { get; }
    int Quantity { get; }
    decimal Price { get; }
    IOrder Order { get; }
}

public interface INote : IKeyedEntity
{
    long Id { get; }
    string Text { get; }

    /// <summary>
    /// The customer or order that the note is on (many-to-any).
    /// </summary>
    IKeyedEntity? Target { get; }
}
