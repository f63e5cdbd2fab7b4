/*
 * Builds a small EF Core model on in-memory SQLite and checks that filter objects become a SQL
 * WHERE clause returning the expected rows. The filters are made of operation sets, And and Or
 * lists and a to-one relation filter, and are applied with query.Where(filter, ...). The
 * constructor seeds three customers and four orders, one of the orders without a customer. Each
 * test passes its filter through Ids, which checks the SQL text and returns the sorted ids.
 */
using Briraria.Platform.GraphQL.Services.Interfaces;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.OperationSets;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Storage;

/// <summary>
/// A filter object becomes one predicate that EF Core runs on SQLite.
/// </summary>
public sealed class FilterTranslationTests : IDisposable
{
    /// <summary>
    /// Filters are written against these interfaces, while EF Core maps the classes that implement
    /// them.
    /// </summary>
    public interface ICustomer { long Id { get; } string Name { get; } IEnumerable<IOrder> Orders { get; } }
    public interface IOrder { long Id { get; } decimal Total { get; } ICustomer? Customer { get; } }

    public class Customer : ICustomer
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public List<Order> Orders { get; set; } = [];
        /// <summary>
        /// The explicit implementation exposes the mapped List as IEnumerable&lt;IOrder&gt;, so the
        /// interface's navigation reaches the database relation.
        /// </summary>
        IEnumerable<IOrder> ICustomer.Orders => Orders;
    }

    public class Order : IOrder
    {
        public long Id { get; set; }
        public decimal Total { get; set; }
        public Customer? Customer { get; set; }
        ICustomer? IOrder.Customer => Customer;
    }

    /// <summary>
    /// Sibling properties of one filter must all hold, as does each entry of an And list; an Or
    /// list needs one of its entries.
    /// </summary>
    public class CustomerQueryFilter : QueryFilter<ICustomer>, IQueryFilter<ICustomer>
    {
        public CustomerQueryFilter[]? And { get; set; }
        public CustomerQueryFilter[]? Or { get; set; }
        public LongOperationSet? Id { get; set; }
        public StringOperationSet? Name { get; set; }
    }

    public class OrderQueryFilter : QueryFilter<IOrder>, IQueryFilter<IOrder>
    {
        /// <summary>
        /// Filters orders by their customer, either by matching a customer filter or by the
        /// relation being null.
        /// </summary>
        public XToOneOperationSet<CustomerQueryFilter>? Customer { get; set; }
    }

    private class Db(DbContextOptions<Db> options) : DbContext(options)
    {
        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<Order> Orders => Set<Order>();
    }

    /// <summary>
    /// An in-memory SQLite database lives only while a connection to it is open, so this one is
    /// kept for the test's lifetime.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly ServiceProvider _services;
    private readonly Db _db;

    public FilterTranslationTests()
    {
        _connection.Open();
        // The DbContext shares the open connection, and the provider is also handed to the filter
        // through ProviderArgs.
        _services = new ServiceCollection().AddDbContext<Db>(o => o.UseSqlite(_connection)).BuildServiceProvider();
        _db = _services.GetRequiredService<Db>();
        _db.Database.EnsureCreated();
        var ann = new Customer { Id = 1, Name = "Ann", Orders = [new() { Id = 10, Total = 5 }, new() { Id = 11, Total = 50 }] };
        var bob = new Customer { Id = 2, Name = "Bob", Orders = [new() { Id = 12, Total = 7 }] };
        // Seeds Ann (1) with orders 10 (total 5) and 11 (50), Bob (2) with 12 (7), Cid (3) with
        // none, and order 13 with no customer.
        _db.AddRange(ann, bob, new Customer { Id = 3, Name = "Cid" }, new Order { Id = 13, Total = 1 });
        _db.SaveChanges();
    }

    public void Dispose()
    {
        _services.Dispose();
        _connection.Dispose();
    }

    private long[] Ids<T>(IQueryable<T> query, QueryFilter filter) where T : class
    {
        var filtered = query.Where(filter, new ProviderArgs(_services));
        // Requires a WHERE clause in the generated SQL, so a filter that produced no predicate
        // fails here instead of returning all rows.
        Assert.Contains("WHERE", filtered.ToQueryString());
        // Rows come back as the entity classes; the id is read through whichever interface applies
        // and sorted, so the order does not depend on the database.
        return filtered.AsEnumerable().Select(x => x is ICustomer c ? c.Id : ((IOrder)x).Id).Order().ToArray();
    }

    private long[] Customers(CustomerQueryFilter filter) => Ids<ICustomer>(_db.Customers, filter);
    private long[] Orders(OrderQueryFilter filter) => Ids<IOrder>(_db.Orders, filter);

    [Fact]
    public void AndOrListsAndSiblingFields()
    {
        // Name = Ann gives 1 and Id > 2 gives 3, so the Or list gives [1, 3].
        Assert.Equal([1, 3], Customers(new() { Or = [new() { Name = new() { Equal = "Ann" } }, new() { Id = new() { Greater = 2 } }] }));
        // In [Ann, Bob] gives 1 and 2, and NotEqual 1 removes Ann, leaving [2].
        Assert.Equal([2], Customers(new() { And = [new() { Name = new() { In = ["Ann", "Bob"] } }, new() { Id = new() { NotEqual = 1 } }] }));
        // Only Ann contains an n, and the Or gives 1 or 3; the sibling field and the Or list must
        // both hold, so [1].
        Assert.Equal([1], Customers(new() { Name = new() { Contains = "n" }, Or = [new() { Id = new() { Less = 2 } }, new() { Id = new() { Equal = 3 } }] }));
    }

    [Fact]
    public void ToOneMatchesAndIsNull()
    {
        Assert.Equal([10, 11], Orders(new() { Customer = new() { Matches = new() { Name = new() { Equal = "Ann" } } } }));
        // Only order 12 matches; order 13 has no customer, so its customer's name matches neither
        // filter.
        Assert.Equal([12], Orders(new() { Customer = new() { Matches = new() { Name = new() { NotEqual = "Ann" } } } }));
        Assert.Equal([13], Orders(new() { Customer = new() { IsNull = true } }));
    }
}
