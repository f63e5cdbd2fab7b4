using System.Linq.Expressions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Filters.FilterItems;

/// <summary>
/// A node of a filter tree (see <see cref="QueryFilterItem"/>).
/// </summary>
public abstract class FilterItem
{
    internal virtual IEnumerable<FilterItem> Children => [];

    /// <summary>
    /// The condition of this node over <paramref name="target"/> (an expression of the node's entity
    /// type), or null when the node sets no condition.
    /// </summary>
    internal abstract Expression? GetPredicate(Expression target, ProviderArgs args);
}
