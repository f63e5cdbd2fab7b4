namespace Briraria.Platform.Metadata;

// The elements of an hbm mapping file that the GraphQL layer reads. Lower-case names follow the
// hbm schema (type/@name); the class references are short names resolved in the mapping namespace.

/// <summary>
/// A &lt;set&gt;: Item is its &lt;one-to-many&gt; or &lt;many-to-many&gt; element.
/// </summary>
public class HbmSet
{
    public object Item { get; set; } = null!;
}

public class HbmOneToMany
{
    public string Class { get; set; } = "";
}

public class HbmManyToMany
{
    public string Class { get; set; } = "";
}

public class HbmManyToOne
{
    public string Class { get; set; } = "";
}

public class HbmOneToOne
{
    public string Class { get; set; } = "";
}

/// <summary>
/// An &lt;any&gt;: the id type of the linked row and the classes of its &lt;meta-value&gt; elements
/// (meta value → class name).
/// </summary>
public class HbmAny
{
    public string name = "";
    public string idtype = "";
    public Dictionary<string, string> MetaValues { get; set; } = [];
}

/// <summary>
/// The type of a simple property: a standard type name of StandardHbmTypeRegistry or the name of a
/// mapped enum.
/// </summary>
public class HbmType
{
    public string name = "";
}
