/*
 * Casts adapter interfaces to their concrete GraphQL adapter classes and prepares entity lists.
 * Each cast throws InvalidCastException when the instance is another implementation.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;

using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.GraphQL.Services.Extensions
{
    public static class GqlEntityAdapterExtensions
    {
        public static GqlEntityAdapter AsGqlEntity(this IGqlEntityAdapter iGqlEntity) =>
            (GqlEntityAdapter)iGqlEntity;

        public static GqlComponentClassAdapter AsGqlComponentClass(this IGqlComponentClassAdapter iGqlComponentClass) =>
            (GqlComponentClassAdapter)iGqlComponentClass;

        /// <summary>
        /// Duplicates are removed by the element's equality before sorting by Name. ToList
        /// materializes the result, so enumerating it again does not re-run the query.
        /// </summary>
        public static IEnumerable<GqlEntityAdapter> SortedDistinct(this IEnumerable<GqlEntityAdapter> entities) => 
            entities.Distinct().OrderBy(e=>e.Name).ToList();

        public static IEnumerable<GqlEntityAdapter> AsGqlEntities(this IEnumerable<EntityAdapter> entities) => entities.Select(e => (GqlEntityAdapter)e.GqlEntity).ToList();
    }
}
