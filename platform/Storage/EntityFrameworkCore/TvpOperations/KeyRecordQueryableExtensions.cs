using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

/// <summary>
/// Stands in for table-valued parameters: a list of key records becomes a query over a VALUES
/// list (every value a parameter) that EF joins like a table. Usage in a DbContext:
/// <c>modelBuilder.AddKeyRecord&lt;KeyRecord&lt;long, double&gt;&gt;()</c> in OnModelCreating, then
/// <c>db.FromKeyRecords(records)</c>.
/// </summary>
public static class KeyRecordQueryableExtensions
{
    /// <summary>
    /// Maps the key record type as a keyless entity type without a table, so that it can be
    /// queried by <see cref="FromKeyRecords{TRecord}"/>.
    /// </summary>
    public static ModelBuilder AddKeyRecord<TRecord>(this ModelBuilder modelBuilder) where TRecord : class, IKeyRecord
    {
        modelBuilder.Entity<TRecord>().HasNoKey().ToTable((string?)null);
        return modelBuilder;
    }

    /// <summary>
    /// The records as a query with columns Item1..ItemN (SQLite's VALUES names them column1..columnN).
    /// </summary>
    public static IQueryable<TRecord> FromKeyRecords<TRecord>(this DbContext db, IEnumerable<TRecord> records)
        where TRecord : class, IKeyRecord
    {
        var count = typeof(TRecord).GetGenericArguments().Length;
        var items = Enumerable.Range(1, count).ToArray();
        var values = new List<object?>();
        var rows = new List<string>();
        foreach (var record in records)
        {
            rows.Add($"({string.Join(", ", items.Select(i => $"{{{values.Count + i - 1}}}"))})");
            values.AddRange(items.Select(i => record.GetValue(i - 1)));
        }

        var sql = rows.Count == 0
            ? $"SELECT {string.Join(", ", items.Select(i => $"NULL AS \"Item{i}\""))} WHERE 1 = 0"
            : $"SELECT {string.Join(", ", items.Select(i => $"column{i} AS \"Item{i}\""))} FROM (VALUES {string.Join(", ", rows)})";
        return db.Set<TRecord>().FromSqlRaw(sql, values.ToArray());
    }
}
