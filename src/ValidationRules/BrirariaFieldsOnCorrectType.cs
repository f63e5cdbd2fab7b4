using GraphQL;
using GraphQL.Types;
using GraphQL.Utilities;
using GraphQL.Validation;

using GraphQLParser.AST;

namespace Briraria.Platform.GraphQL.Services.ValidationRules;

/// <summary>
/// Replaces the core unknown-field rule so that the reported error carries the parent type name and
/// the field name.
/// </summary>
public class BrirariaFieldsOnCorrectType : ValidationRuleBase
{
    public static readonly BrirariaFieldsOnCorrectType Instance = new();

    private static readonly INodeVisitor _nodeVisitor = new MatchingNodeVisitor<GraphQLField>((node, context) =>
    {
        var type = context.TypeInfo.GetParentType();
        if (type is not null)
        {
            type = type.GetNamedType();
            if (type is not null)
            {
                var fieldType = context.TypeInfo.GetFieldDef();
                if (fieldType is null)
                {
                    var fieldName = node.Name;
                    var suggestedTypeNames = GetSuggestedTypeNames(type, fieldName.StringValue).ToList();
                    // Field name suggestions are only computed when no type suggestions were
                    // found, so at most one kind of hint is offered.
                    var suggestedFieldNames = suggestedTypeNames.Count > 0 ? [] : GetSuggestedFieldNames(type, fieldName.StringValue);

                    context.ReportError(new BrirariaFieldsOnCorrectTypeError(context, node, type, suggestedTypeNames, suggestedFieldNames));
                }
            }
        }
    });

    public override ValueTask<INodeVisitor?> GetPreNodeVisitorAsync(ValidationContext context) => new(_nodeVisitor);

    /// <summary>
    /// Go through all of the implementations of type, as well as the interface,
    /// collecting the types which implement the field.
    /// </summary>
    private static IEnumerable<string> GetSuggestedTypeNames(IGraphType type, string fieldName)
    {
        if (type is IAbstractGraphType abstractType)
        {
            var suggestedObjectTypes = new List<string>();
            var interfaceUsageCount = new Dictionary<string, int>();

            foreach (var possibleType in abstractType.PossibleTypes)
            {
                if (possibleType.HasField(fieldName))
                {
                    // This object type defines this field.
                    suggestedObjectTypes.Add(possibleType.Name);
                    foreach (var possibleInterface in possibleType.ResolvedInterfaces)
                    {
                        if (possibleInterface.HasField(fieldName))
                        {
                            // This interface type defines this field.
                            interfaceUsageCount[possibleInterface.Name] = interfaceUsageCount.TryGetValue(possibleInterface.Name, out var count) ? count + 1 : 1;
                        }
                    }
                }
            }

            // Interfaces come first, ordered by how many possible types use them, ascending,
            // followed by object types in the order they were found.
            return interfaceUsageCount.Keys.OrderBy(x => interfaceUsageCount[x]).Concat(suggestedObjectTypes);
        }
        else
        {
            // Otherwise, must be an Object type, which does not have possible fields.
            return [];
        }
    }

    /// <summary>
    /// Go through all of the field names, counting the number of times each one
    /// appears in another type.
    /// </summary>
    private static IEnumerable<string> GetSuggestedFieldNames(IGraphType type, string fieldName)
    {
        if (type is IComplexGraphType complexType)
        {
            // This code path is hit only when the node is a field: primitive fields cannot have sub-fields.
            return StringUtils.SuggestionList(fieldName, complexType.Fields.Select(x => x.Name));
        }
        else
        {
            // Otherwise, must be a Union type, which does not define fields.
            return [];
        }
    }
}
