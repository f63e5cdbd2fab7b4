/*
 * Returns the direct child fields of a GraphQL AST field, skipping non-field selections; null when
 * there is no selection set.
 */
using GraphQLParser.AST;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.GraphQL.Services.Extensions;

public static class GraphQLAstExtensions
{
    public static IEnumerable<GraphQLField>? GetInnerFields(this GraphQLField field)
    {
        var set = field.SelectionSet;
        return set is null
            ? null
            : (from e in set.Selections where e is GraphQLField select (GraphQLField)e);
    }
}
