/*
 * Input object graph type for a query filter class, adding no members to the base type.
 */
using Briraria.Platform.Storage.Filters.Abstractions;

using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Types;

public class FilterGraphType<TQueryFilter> : InputObjectGraphType<TQueryFilter>
   where TQueryFilter : QueryFilter
{
}
