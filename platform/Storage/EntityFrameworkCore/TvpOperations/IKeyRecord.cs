namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

/// <summary>
/// A row of key values (Item1..ItemN) that a query joins on, such as an owner key in a batch
/// query or a key with its full-text score.
/// </summary>
public interface IKeyRecord
{
    /// <summary>Value of Item(index + 1).</summary>
    object? GetValue(int index);
}

/// <summary>
/// Makes key records of one type from key values given in item order.
/// </summary>
public interface IKeyRecordFactory<TRecord>
{
    TRecord Create(params object?[] values);
}

/// <summary>
/// Sets Item1..ItemN from the given values, converting each to its item type when it has
/// another type (for example a key read back as text).
/// </summary>
public sealed class KeyRecordFactory<TRecord> : IKeyRecordFactory<TRecord> where TRecord : class, IKeyRecord, new()
{
    private static readonly System.Reflection.PropertyInfo[] Items =
        typeof(TRecord).GetGenericArguments().Select((_, i) => typeof(TRecord).GetProperty($"Item{i + 1}")!).ToArray();

    public TRecord Create(params object?[] values)
    {
        if (values.Length != Items.Length)
            throw new ArgumentException($"{typeof(TRecord).Name} takes {Items.Length} values, not {values.Length}.", nameof(values));

        var record = new TRecord();
        for (var i = 0; i < Items.Length; i++)
            Items[i].SetValue(record, Convert(values[i], Items[i].PropertyType));
        return record;
    }

    private static object? Convert(object? value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        return value switch
        {
            null => null,
            _ when target.IsInstanceOfType(value) => value,
            string s when target == typeof(Guid) => Guid.Parse(s),
            _ when target.IsEnum => Enum.ToObject(target, value),
            _ => System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture)
        };
    }
}
