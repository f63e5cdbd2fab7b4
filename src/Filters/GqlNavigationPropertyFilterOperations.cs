/*
 * Holds ExistanceOperations and CountOperations as static readonly arrays, each filled once at
 * type initialization by the matching GqlFilterOperation factory.
 */
using Briraria.Platform.GraphQL.Services.Filters;

namespace Briraria.Platform.GraphQL.Services.Filters
{
    public class GqlNavigationPropertyFilterOperations
    {
        public static readonly GqlFilterOperation[] ExistanceOperations = GqlFilterOperation.CreateExistanceOperations();
        public static readonly GqlFilterOperation[] CountOperations = GqlFilterOperation.CreateCountOperations();
    }
}
