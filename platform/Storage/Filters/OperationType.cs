namespace Briraria.Platform.Storage.Filters;

/// <summary>
/// Kind of a filter operation, as the schema builders name them.
/// </summary>
public enum OperationType
{
    Equal,
    NotEqual,
    Greater,
    GreaterOrEqual,
    Less,
    LessOrEqual,
    In,
    NotIn,
    FullText,
    Exists,
    All,
    NotExist,
    CountComparison
}
