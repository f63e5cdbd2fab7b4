using System.Reflection;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Filters.FilterItems;

namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// Turns index hits into key records: the primary-key values of the hit followed by one number
/// (the score, or the hit's position in the index order).
/// </summary>
public static class FullTextResultHitExtensions
{
    /// <summary>
    /// Factory of <typeparamref name="TRecord"/> (a KeyRecord with settable Item1..ItemN) for the given key
    /// properties; with <paramref name="withScore"/> the record has one more, last item for the score.
    /// </summary>
    public static IKeyRecordFactory<TRecord> GetKeyRecordFactory<TRecord>(IReadOnlyList<PropertyInfo> keyProperties,
        bool withScore) where TRecord : class, IKeyRecord, new()
    {
        if (typeof(TRecord).GetGenericArguments().Length != keyProperties.Count + (withScore ? 1 : 0))
            throw new ArgumentException($"{typeof(TRecord).Name} does not fit {keyProperties.Count} key properties" +
                                        (withScore ? " and a score." : "."));
        return new KeyRecordFactory<TRecord>();
    }

    /// <summary>
    /// Key record of each hit (keys, then the score, or the hit's index in <paramref name="hits"/> when
    /// <paramref name="useRowNumber"/>, so that ascending order of that item is the index order).
    /// A hit whose record repeats an earlier one is left out.
    /// </summary>
    public static Dictionary<TRecord, FullTextResultHit> GetDictionaryKeyRecordAndFullTextResultHitGeneric<TRecord>(
        this IEnumerable<FullTextResultHit> hits, IReadOnlyList<PropertyInfo> keyProperties, bool useRowNumber,
        IKeyRecordFactory<TRecord> keyRecordFactory) where TRecord : class, IKeyRecord
    {
        var result = new Dictionary<TRecord, FullTextResultHit>();
        var rowNumber = 0;
        foreach (var hit in hits)
        {
            var values = hit.GetKeyValues(keyProperties).Append(useRowNumber ? rowNumber : hit.Score ?? 0d).ToArray();
            result.TryAdd(keyRecordFactory.Create(values), hit);
            rowNumber++;
        }
        return result;
    }

    /// <summary>
    /// The hit's primary-key values in the order of <paramref name="keyProperties"/>, of their types.
    /// </summary>
    internal static object?[] GetKeyValues(this FullTextResultHit hit, IReadOnlyList<PropertyInfo> keyProperties)
        => keyProperties.Select(p => hit.Keys.TryGetValue(p.Name, out var value)
            ? FilterExpressions.ConvertValue(value, p.PropertyType)
            : throw new InvalidOperationException($"The full-text hit has no value of the key property {p.Name}."))
            .ToArray();
}
