/*
 * Error for a field that is missing on its parent type. It adds the parent type's name and the
 * field name read from the first node.
 */
using GraphQL.Execution;
using GraphQL.Types;
using GraphQL.Validation;
using GraphQL.Validation.Errors;

using GraphQLParser.AST;

namespace Briraria.Platform.GraphQL.Services.ValidationRules;

public class BrirariaFieldsOnCorrectTypeError : FieldsOnCorrectTypeError
{
    public string SourceType { get; }

    public string FieldName => Nodes.Cast<GraphQLField>().First().Name.StringValue;

    public BrirariaFieldsOnCorrectTypeError(ValidationContext context, GraphQLField node, IGraphType type, IEnumerable<string> suggestedTypeNames, IEnumerable<string> suggestedFieldNames)
        : base(context, node, type, suggestedTypeNames, suggestedFieldNames)
    {
        // [..^6] drops the last six characters of the library's code for this error type.
        Code = ErrorInfoProvider.GetErrorCode(typeof(FieldsOnCorrectTypeError))[..^6];
        SourceType = type.Name;
    }
}
