using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;

/// <summary>
/// A key of an entity: the primary key (&lt;id&gt; or &lt;composite-id&gt;).
/// </summary>
public class BasePKInfo
{
    public IReadOnlyList<EntitySimplePropertyInfo> Properties { get; }

    internal BasePKInfo(IReadOnlyList<EntitySimplePropertyInfo> properties)
    {
        Properties = properties;
    }
}

/// <summary>
/// An alternative key (&lt;natural-id&gt;).
/// </summary>
public class AltPKInfo : BasePKInfo
{
    internal AltPKInfo(IReadOnlyList<EntitySimplePropertyInfo> properties) : base(properties)
    {
    }
}
