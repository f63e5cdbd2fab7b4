namespace Briraria.Platform.Storage.Extensions;

public static class DictionaryExtensions
{
    /// <summary>
    /// The value stored under the key if it is a <typeparamref name="TValue"/>, otherwise default (also when the
    /// key is absent).
    /// </summary>
    public static TValue? GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, object?> dictionary, TKey key) =>
        dictionary.TryGetValue(key, out var value) && value is TValue result ? result : default;
}
