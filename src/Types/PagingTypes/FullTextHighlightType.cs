/*
 * GraphQL object type for a full-text highlight, with a non-null string naming the field and a
 * nullable list of nullable strings for the matches.
 */
using System.Linq.Expressions;

using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes;

public class FullTextHighlightType : ObjectGraphType
{
    public static readonly string TypeName = "FullTextHighlight";

    public FullTextHighlightType()
    {
        Name = TypeName;
        Description = Resources.FullTextHighlight;

        // The field name follows the C# property name with its first letter lowered, e.g. Field
        // becomes "field", so renaming that property renames the GraphQL field; the returned
        // builder is discarded.
        _ = Field<NonNullGraphType<StringGraphType>>(nameof(Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects.FullTextHighlight.Field).ToFLLC())
            .Description(Resources.FullTextHighlightField);

        // Matches is a nullable list whose items are also nullable, unlike Field, which is
        // non-null.
        AddField(new FieldType
        {
            Name = nameof(Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects.FullTextHighlight.Matches).ToFLLC(),
            Description = Resources.FullTextHighlightMatches,
            ResolvedType = new ListGraphType(new StringGraphType()),
        });
    }
}
