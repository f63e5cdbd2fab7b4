namespace Briraria.Platform.Storage.Filters;

/// <summary>
/// Input that sets one value of type <typeparamref name="T"/>; exposed as ComparisonTargetSetGraphType.
/// </summary>
public class ComparisonTargetSet<T>
{
    public T? Value { get; set; }
}

/// <summary>
/// Marks a generic list of <see cref="ComparisonTargetSet{T}"/> whose first type argument is T; exposed as
/// a list of ComparisonTargetSetGraphType.
/// </summary>
public interface IComparisonTargetSetList;
