namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// One full-text search of a filter: the entity interface, the searched text and the property or
/// field group searched. The search service fills <see cref="FullTextData"/>.
/// </summary>
public class FullTextFilter
{
    public Type EntityType { get; set; } = null!;
    public string Value { get; set; } = null!;
    /// <summary>Name of the entity property, or of the field group when <see cref="IsGroup"/>.</summary>
    public string PropertyName { get; set; } = null!;
    public bool IsGroup { get; set; }
    public object? Options { get; set; }
    public FullTextData? FullTextData { get; set; }
}
