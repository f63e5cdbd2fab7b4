namespace Briraria.Platform.GraphQL.Services.Interfaces;

/// <summary>
/// An order item of the entity interface <typeparamref name="TEntity"/>; the model's order item classes implement it.
/// </summary>
public interface IOrderItem<TEntity>
{
}
