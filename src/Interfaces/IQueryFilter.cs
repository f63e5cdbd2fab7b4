namespace Briraria.Platform.GraphQL.Services.Interfaces;

/// <summary>
/// A query filter of the entity interface <typeparamref name="TEntity"/>; the model's filter classes implement it.
/// </summary>
public interface IQueryFilter<TEntity>
{
}
