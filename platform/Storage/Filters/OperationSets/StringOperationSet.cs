using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

/// <summary>
/// String operations. Greater/Less compare ordinally as the database does; Like takes an SQL LIKE
/// pattern, Matches a regular expression; FullText searches the property in the full-text index.
/// </summary>
public class StringOperationSet : SimpleOperationSet
{
    public string? Equal { get; set; }
    public string? NotEqual { get; set; }
    public string? Greater { get; set; }
    public string? GreaterOrEqual { get; set; }
    public string? Less { get; set; }
    public string? LessOrEqual { get; set; }
    public string[]? In { get; set; }
    public string[]? NotIn { get; set; }
    public string? Contains { get; set; }
    public string? NotContains { get; set; }
    public string? StartsWith { get; set; }
    public string? NotStartsWith { get; set; }
    public string? EndsWith { get; set; }
    public string? NotEndsWith { get; set; }
    public string? Like { get; set; }
    public string? NotLike { get; set; }
    public string? Matches { get; set; }
    public bool? IsNullOrEmpty { get; set; }
    public string? FullText { get; set; }
}

public class NullableStringOperationSet : StringOperationSet
{
    public bool? IsNull { get; set; }
}
