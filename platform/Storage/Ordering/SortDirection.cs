namespace Briraria.Platform.Storage.Ordering;

/// <summary>
/// Sort direction. Ascending and Descending are other names of Asc and Desc (equal values).
/// </summary>
public enum SortDirection
{
    Asc = 0,
    Desc = 1,
    Ascending = Asc,
    Descending = Desc
}

public static class SortDirectionExtensions
{
    public static SortDirection Invert(this SortDirection direction) =>
        direction == SortDirection.Asc ? SortDirection.Desc : SortDirection.Asc;
}
