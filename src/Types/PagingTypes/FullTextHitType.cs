/*
 * Describes a full-text search hit as an output object with a float score and a list of non-null
 * highlight entries.
 */
using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes;

public class FullTextHitType : ObjectGraphType
{
    private readonly FullTextHighlightType _fullTextHighlightType = new();

    public static readonly string TypeName = "FullTextHit";

    public FullTextHitType()
    {
        Name = TypeName;
        Description = Resources.FullTextHit;

        _ = Field<FloatGraphType>("Score".ToFLLC())
            .Description(Resources.FullTextHitScore);

        // The highlights field is built as a FieldType with an explicit ResolvedType, so the list
        // wraps this type's own held highlight instance.
        AddField(new FieldType
        {
            Name = GqlFieldNames.FullTextHit_Highlights,
            Description= Resources.FullTextHitHighlights,
            ResolvedType = new ListGraphType(new NonNullGraphType(_fullTextHighlightType))
        });
    }
}
