/*
 * Keeps ExistanceOperations and CountOperations as static readonly FilterOperation arrays, each
 * created once at type initialization by its factory.
 */
using Briraria.Platform.GraphQL.Services.Filters;

namespace Briraria.Platform.GraphQL.Services.Filters
{
    public class NavigationPropertyFilterOperations
    {
        public static readonly FilterOperation[] ExistanceOperations = FilterOperation.CreateExistanceOperations();
        public static readonly FilterOperation[] CountOperations = FilterOperation.CreateCountOperations();
    }
}
