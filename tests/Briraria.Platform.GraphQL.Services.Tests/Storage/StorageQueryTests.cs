/*
 * Uses the storage query helpers directly on an EF Core model in in-memory SQLite. They cover
 * EFCompare comparisons of strings and Guids, ordering and join-ordering whose lambdas contain
 * method calls, paging by last without order items, and cursor values round-tripped through
 * SimpleTypeSerializer. The constructor seeds three owners, keyed from 1, 2 and 3, each with four
 * items named from the owner number and a letter a to d. The async helpers take a service provider
 * and a QueryContext for the queried type.
 */
using System.Linq.Expressions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Comparision;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.Storage.Ordering;
using Briraria.Platform.Storage.Utilities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Storage;

public class StorageQueryTests : IDisposable
{
    /// <summary>
    /// An empty provider, since the helpers called here take one but these tests register no
    /// services.
    /// </summary>
    private static readonly IServiceProvider Services = new ServiceCollection().BuildServiceProvider();

    public class Owner
    {
        public long Id { get; set; }
        public Guid Key { get; set; }
        public List<Item> Items { get; set; } = [];
    }

    public class Item
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public long OwnerId { get; set; }
    }

    private class Db(DbContextOptions<Db> options) : DbContext(options), IDbContext
    {
        public DbSet<Owner> Owners => Set<Owner>();
    }

    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly Db _db;

    public StorageQueryTests()
    {
        _connection.Open();
        _db = new Db(new DbContextOptionsBuilder<Db>().UseSqlite(_connection).Options);
        _db.Database.EnsureCreated();
        for (var o = 1; o <= 3; o++)
            _db.Add(new Owner { Key = new Guid(o, 0, 0, new byte[8]), Items = [.. "abcd".Select(c => new Item { Name = $"{o}{c}" })] });
        _db.SaveChanges();
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public async Task StringAndGuidComparisonsRunInTheDatabase()
    {
        var key = new Guid(2, 0, 0, new byte[8]);
        var context = new QueryContext<Owner>();

        // Compared against key 2, exactly one owner's key is greater and one is less.
        Assert.Equal(1, await _db.Owners.Where(o => EFCompare.GreaterThan(o.Key, key)).CountAsync(Services, context));
        Assert.Equal(1, await _db.Owners.Where(o => EFCompare.LessThan(o.Key, key)).CountAsync(Services, context));
        // Names compare as strings, so only 3c and 3d sort above "3b".
        Assert.Equal(["3c", "3d"], (await _db.Owners.SelectMany(o => o.Items)
            .Where(i => EFCompare.GreaterThan(i.Name, "3b")).ToListAsync(Services, new QueryContext<Item>())).Select(i => i.Name).Order());
    }

    [Fact]
    public async Task OrderingAndJoiningKeepTheCallsInTheQuerysLambdas()
    {
        // A filter with a Take of a loaded collection and a call without arguments; a join selector with calls that
        // return no IQueryable.
        var id = typeof(Owner).GetProperty(nameof(Owner.Id))!;
        // Take(1) keeps each owner's first item, 1a, 2a or 3a. 2a in upper case equals "2A", so
        // owner 2 drops out, and descending by Id gives 3, 1.
        var notTwo = _db.Owners.Where(o => o.Items.Take(1).Any(i => i.Name.ToUpper() != "2A")).OrderBy([id], SortDirection.Descending);
        Assert.Equal([3L, 1L], (await notTwo.ToListAsync(Services, new QueryContext<Owner>())).Select(o => o.Id));

        // The items ending in D are 1d, 2d and 3d; ordering owners by that item's name descending
        // gives 3, 2, 1.
        Expression<Func<Owner, IEnumerable<Item>>> dItems = o => o.Items.Where(i => i.Name.ToUpper().EndsWith("D"));
        Expression<Func<Item, string>> itemName = i => i.Name;
        var owners = _db.Owners.JoinAndOrderBy(dItems, itemName, SortDirection.Descending);
        Assert.Equal([3L, 2L, 1L], (await owners.ToListAsync(Services, new QueryContext<Owner>())).Select(o => o.Id));
    }

    [Fact]
    public async Task PagingByLastWithoutOrderItemsGivesTheLastRows()
    {
        // With every order argument null and 2 as the page size, the page holds the last two rows,
        // ids 2 and 3, in ascending order.
        var page = await _db.Owners.ToListWithOrderByAndPagedPaginationAsync(null, null, null, null, 2, Services);
        Assert.Equal([2L, 3L], page.Select(o => o.Id));
    }

    [Fact]
    public void CursorValuesKeepTheirTypesThroughTheSerializer()
    {
        // Covers a long and an int, a quote inside a string, a decimal with a trailing zero, a Utc
        // DateTime, a Guid, a TimeSpan, a bool, null and an enum.
        object?[] values = [42L, 7, "a\"b", 1.50m, 0.1, new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
            Guid.NewGuid(), TimeSpan.FromMinutes(90), true, null, DayOfWeek.Friday];

        var back = SimpleTypeSerializer.Deserialize(SimpleTypeSerializer.Serialize(values));

        Assert.Equal(values, back);
        // Beyond equality, each value keeps its exact runtime type, so 7 comes back as int and not
        // long, and DayOfWeek stays an enum.
        Assert.Equal(values.Select(v => v?.GetType()), back.Select(v => v?.GetType()));
        Assert.Equal(DateTimeKind.Utc, ((DateTime)back[5]!).Kind);
    }
}
