namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// A key and the number of records with it; built inside query projections (member init).
/// </summary>
public class KeyCounter<TKey>
{
    public TKey Key { get; set; } = default!;

    public int Count { get; set; }
}
