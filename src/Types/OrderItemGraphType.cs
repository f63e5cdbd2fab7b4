/*
 * Input object graph type for an ordering item class, adding no members to the base type.
 */
using Briraria.Platform.GraphQL.Services.Ordering;

using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Types;

public class OrderItemGraphType<TOrderItem> : InputObjectGraphType<TOrderItem>
    where TOrderItem : OrderItem
{
}
