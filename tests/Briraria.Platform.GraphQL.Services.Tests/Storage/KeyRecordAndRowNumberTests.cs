using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Thinktecture;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Storage;

public class KeyRecordAndRowNumberTests : IDisposable
{
    public class Row
    {
        public long Id { get; set; }
        public string A { get; set; } = "";
    }

    private class Db(SqliteConnection connection) : DbContext
    {
        public DbSet<Row> Rows => Set<Row>();

        protected override void OnConfiguring(DbContextOptionsBuilder options) =>
            options.UseSqlite(connection).AddRowNumberSupport();

        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            modelBuilder.AddKeyRecord<KeyRecord<long, double>>();
    }

    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly Db _db;

    public KeyRecordAndRowNumberTests()
    {
        _connection.Open();
        _db = new Db(_connection);
        _db.Database.EnsureCreated();
        _db.Rows.AddRange(new Row { Id = 1, A = "c" }, new Row { Id = 2, A = "a" }, new Row { Id = 3, A = "b" },
            new Row { Id = 4, A = "a" });
        _db.SaveChanges();
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public void KeyRecordsAreEqualByValue()
    {
        var a = new KeyRecord<long, double> { Item1 = 1, Item2 = 0.5 };
        var b = new KeyRecord<long, double> { Item1 = 1, Item2 = 0.5 };

        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, new KeyRecord<long, double> { Item1 = 1, Item2 = 0.6 });
        Assert.Equal("x", new Dictionary<KeyRecord<long, double>, string> { [a] = "x" }[b]);
    }

    [Fact]
    public async Task KeyRecordsJoinAsATable()
    {
        var scores = _db.FromKeyRecords([new KeyRecord<long, double> { Item1 = 2, Item2 = 0.9 },
            new KeyRecord<long, double> { Item1 = 3, Item2 = 0.1 }]);

        var ids = await _db.Rows
            .SelectMany(r => scores.Where(k => k.Item1 == r.Id), (r, k) => new { r.Id, k.Item2 })
            .OrderBy(x => x.Item2).Select(x => x.Id).ToListAsync();

        Assert.Equal([3L, 2L], ids);
    }

    [Fact]
    public async Task RowNumberOfARecordUnderAnOrdering()
    {
        // Ordered by A, then Id: 2 (a), 4 (a), 3 (b), 1 (c).
        var query = _db.Rows
            .Select(x => new KeyRecord<long, int>
            {
                Item1 = x.Id,
                Item2 = (int)EF.Functions.RowNumber(EF.Functions.OrderBy(x.A).ThenBy(x.Id))
            })
            .AsSubQuery()
            .Where(k => k.Item1 == 3);

        Assert.Contains("ROW_NUMBER() OVER(ORDER BY", query.ToQueryString());
        Assert.Equal(3, (await query.SingleAsync()).Item2);
    }
}
