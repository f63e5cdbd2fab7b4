using System.ComponentModel.DataAnnotations.Schema;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.EntityFrameworkCore;

namespace Shop;

// The EF Core classes of the model. A class is named like its entity (the schema tells the object type of a record
// by its class name); links are typed by the classes and given to the contracts by explicit implementations.

public class Customer : ICustomer, ICustomerLoyalty
{
    private Handle? _photo;

    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public CustomerTags Tags { get; set; }
    public int LoyaltyPoints { get; set; }

    [NotMapped]
    public Handle Photo => _photo ??= new Handle(this, nameof(ICustomer), nameof(Photo), () => [Id]);

    public Address? Address { get; set; }
    public List<Order> Orders { get; set; } = [];
    public CustomerCard? Card { get; set; }

    IAddress? ICustomer.Address => Address;
    IEnumerable<IOrder> ICustomer.Orders => Orders;
    ICustomerCard? ICustomer.Card => Card;
}

public class VipCustomer : Customer, IVipCustomer
{
    public decimal Discount { get; set; }
}

public class Address : IAddress
{
    public string? City { get; set; }
    public string? Street { get; set; }
    public string? Zip { get; set; }
}

public class CustomerCard : ICustomerCard
{
    public long Id { get; set; }
    public string CardNumber { get; set; } = "";
    public long CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    ICustomer ICustomerCard.Customer => Customer;
}

public class Order : IOrder
{
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public DateTime Date { get; set; }
    public OrderStatus Status { get; set; }
    public decimal Total { get; set; }
    public long CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public List<OrderLine> Lines { get; set; } = [];

    ICustomer IOrder.Customer => Customer;
    IEnumerable<IOrderLine> IOrder.Lines => Lines;
}

public class OrderLine : IOrderLine
{
    public long Id { get; set; }
    public string Product { get; set; } = "";
    public int Quantity { get; set; }
    public decimal Price { get; set; }
    public long OrderId { get; set; }
    public Order Order { get; set; } = null!;

    IOrder IOrderLine.Order => Order;
}

public class Note : INote
{
    public long Id { get; set; }
    public string Text { get; set; } = "";

    /// <summary>
    /// The entity name of the target ("Customer" or "Order"), the meta value of the link.
    /// </summary>
    public string? TargetType { get; set; }

    /// <summary>
    /// The key of the target: of <see cref="Target"/> once a mutation links one (so that a target created with the
    /// note gives its key when the storage writes the note again after the first save), else the stored one.
    /// </summary>
    public long? TargetId
    {
        get => Target switch { Customer c => c.Id, Order o => o.Id, _ => _storedTargetId };
        set => _storedTargetId = value;
    }

    private long? _storedTargetId;

    /// <summary>
    /// TargetId if the target is a customer, or an order: columns that the database computes, so that EF Core
    /// joins the target (SQLite has no APPLY) when notes are sorted by it.
    /// </summary>
    public long? TargetCustomerId { get; private set; }

    public long? TargetOrderId { get; private set; }

    [NotMapped]
    public IKeyedEntity? Target { get; set; }
}

/// <summary>
/// The data context Main on SQLite. Decimals are stored as REAL, so that SQLite compares and sorts them; the
/// full-text hits (id, score) are joined as key records.
/// </summary>
public class MainDbContext(DbContextOptions<MainDbContext> options) : DbContext(options), IMain
{
    public IQueryable<ICustomer> Customers => Set<Customer>();
    public IQueryable<IVipCustomer> VipCustomers => Set<VipCustomer>();
    public IQueryable<ICustomerCard> CustomerCards => Set<CustomerCard>();
    public IQueryable<IOrder> Orders => Set<Order>();
    public IQueryable<IOrderLine> OrderLines => Set<OrderLine>();
    public IQueryable<INote> Notes => Set<Note>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder) =>
        configurationBuilder.Properties<decimal>().HaveConversion<double>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Customer>().ToTable("Customers").OwnsOne(c => c.Address);
        modelBuilder.Entity<Customer>().HasOne(c => c.Card).WithOne(c => c.Customer).HasForeignKey<CustomerCard>(c => c.CustomerId);
        modelBuilder.Entity<VipCustomer>().ToTable("VipCustomers");
        modelBuilder.Entity<CustomerCard>().ToTable("CustomerCards");
        modelBuilder.Entity<Order>().ToTable("Orders");
        modelBuilder.Entity<OrderLine>().ToTable("OrderLines");
        modelBuilder.Entity<Note>().ToTable("Notes").Property(n => n.TargetId).UsePropertyAccessMode(PropertyAccessMode.Property);
        modelBuilder.Entity<Note>().Property(n => n.TargetCustomerId)
            .HasComputedColumnSql($"CASE WHEN TargetType = '{nameof(Customer)}' THEN TargetId END");
        modelBuilder.Entity<Note>().Property(n => n.TargetOrderId)
            .HasComputedColumnSql($"CASE WHEN TargetType = '{nameof(Order)}' THEN TargetId END");
        modelBuilder.AddKeyRecord<KeyRecord<long, double>>();
    }
}
