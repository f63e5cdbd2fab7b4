namespace Briraria.Platform.GraphQL.Connections;

/// <summary>
/// The two connection shapes: paged (offset cursors, fields ...Pg) and cursored (keyset cursors,
/// fields ...Cr). The other names are aliases.
/// </summary>
public enum ConnectionTypeEnum
{
    Paged = 0,
    Default = Paged,
    Offset = Paged,
    Cursored = 1,
    Edges = Cursored,
}

public static class ConnectionTypeEnumManager
{
    /// <summary>
    /// Each shape once: Paged, Cursored.
    /// </summary>
    public static IEnumerable<ConnectionTypeEnum> GetValues() => [ConnectionTypeEnum.Paged, ConnectionTypeEnum.Cursored];
}
