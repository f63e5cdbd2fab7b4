/*
 * Five generic classes hold a composite key of one to five typed items and give positional access
 * through the GetValue method of IKeyRecord, so code that doesn't know the arity can read an item
 * by its zero-based index. Equality compares each item with the default comparer of its type and
 * requires the other object to be a KeyRecord with the same type arguments, so a KeyRecord<int>
 * holding 1 never equals a KeyRecord<long> holding 1. GetHashCode combines exactly the items that
 * Equals compares, which keeps the two consistent. Items are settable, so changing one after the
 * record went into a dictionary or set changes its hash, and the entry can no longer be found.
 */
namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

// Key records of one to five items. They are compared by value, so they serve as dictionary
// keys, and they are EF-projectable (public parameterless constructor, settable items).
public class KeyRecord<T1> : IKeyRecord
{
    /// <summary>
    /// Items hold default(T1) until set, which is null for a reference type; the null-forgiving
    /// default only silences nullable warnings.
    /// </summary>
    public T1 Item1 { get; set; } = default!;

    /// <summary>
    /// Values come back as object, so value types are boxed; an index at or beyond the item count
    /// throws ArgumentOutOfRangeException, e.g. GetValue(1) on this one-item record.
    /// </summary>
    public object? GetValue(int index) => index switch
    {
        0 => Item1,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    public override bool Equals(object? obj) => obj is KeyRecord<T1> other &&
        EqualityComparer<T1>.Default.Equals(Item1, other.Item1);

    public override int GetHashCode() => HashCode.Combine(Item1);
}

public class KeyRecord<T1, T2> : IKeyRecord
{
    public T1 Item1 { get; set; } = default!;
    public T2 Item2 { get; set; } = default!;

    public object? GetValue(int index) => index switch
    {
        0 => Item1, 1 => Item2,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    /// <summary>
    /// Items are compared in order and &amp;&amp; stops at the first difference, so Item2 is not
    /// compared when Item1 already differs.
    /// </summary>
    public override bool Equals(object? obj) => obj is KeyRecord<T1, T2> other &&
        EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
        && EqualityComparer<T2>.Default.Equals(Item2, other.Item2);

    /// <summary>
    /// HashCode.Combine is seeded per process, so these hash codes differ between runs and must not
    /// be stored or sent elsewhere.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Item1, Item2);
}

public class KeyRecord<T1, T2, T3> : IKeyRecord
{
    public T1 Item1 { get; set; } = default!;
    public T2 Item2 { get; set; } = default!;
    public T3 Item3 { get; set; } = default!;

    public object? GetValue(int index) => index switch
    {
        0 => Item1, 1 => Item2, 2 => Item3,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    public override bool Equals(object? obj) => obj is KeyRecord<T1, T2, T3> other &&
        EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
        && EqualityComparer<T2>.Default.Equals(Item2, other.Item2)
        && EqualityComparer<T3>.Default.Equals(Item3, other.Item3);

    public override int GetHashCode() => HashCode.Combine(Item1, Item2, Item3);
}

public class KeyRecord<T1, T2, T3, T4> : IKeyRecord
{
    public T1 Item1 { get; set; } = default!;
    public T2 Item2 { get; set; } = default!;
    public T3 Item3 { get; set; } = default!;
    public T4 Item4 { get; set; } = default!;

    public object? GetValue(int index) => index switch
    {
        0 => Item1, 1 => Item2, 2 => Item3, 3 => Item4,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    public override bool Equals(object? obj) => obj is KeyRecord<T1, T2, T3, T4> other &&
        EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
        && EqualityComparer<T2>.Default.Equals(Item2, other.Item2)
        && EqualityComparer<T3>.Default.Equals(Item3, other.Item3)
        && EqualityComparer<T4>.Default.Equals(Item4, other.Item4);

    public override int GetHashCode() => HashCode.Combine(Item1, Item2, Item3, Item4);
}

public class KeyRecord<T1, T2, T3, T4, T5> : IKeyRecord
{
    public T1 Item1 { get; set; } = default!;
    public T2 Item2 { get; set; } = default!;
    public T3 Item3 { get; set; } = default!;
    public T4 Item4 { get; set; } = default!;
    public T5 Item5 { get; set; } = default!;

    public object? GetValue(int index) => index switch
    {
        0 => Item1, 1 => Item2, 2 => Item3, 3 => Item4, 4 => Item5,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    public override bool Equals(object? obj) => obj is KeyRecord<T1, T2, T3, T4, T5> other &&
        EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
        && EqualityComparer<T2>.Default.Equals(Item2, other.Item2)
        && EqualityComparer<T3>.Default.Equals(Item3, other.Item3)
        && EqualityComparer<T4>.Default.Equals(Item4, other.Item4)
        && EqualityComparer<T5>.Default.Equals(Item5, other.Item5);

    public override int GetHashCode() => HashCode.Combine(Item1, Item2, Item3, Item4, Item5);
}
