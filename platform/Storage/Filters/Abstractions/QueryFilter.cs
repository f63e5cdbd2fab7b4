namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>
/// Base of the per-model filter classes. A filter object is turned into one predicate by
/// <c>QueryableExtension.Where</c>: its non-null public properties are AND-ed.
/// </summary>
public abstract class QueryFilter;

/// <summary>
/// Base of the filter class of the entity (or component) interface <typeparamref name="TEntity"/>.
/// Concrete filters derive from it directly: the schema reads BaseType.GenericTypeArguments[0].
/// </summary>
public abstract class QueryFilter<TEntity> : QueryFilter;
