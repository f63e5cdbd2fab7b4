namespace Briraria.Platform.Storage;

/// <summary>
/// A row of two joined values. Built inside query projections (member init), so it has settable properties and
/// a parameterless constructor.
/// </summary>
public class JoinResult<TLeft, TRight>
{
    public TLeft Left { get; set; } = default!;

    public TRight Right { get; set; } = default!;
}
