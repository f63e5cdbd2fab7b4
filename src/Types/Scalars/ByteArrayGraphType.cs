/*
 * Carries binary data as a base64 string scalar. Byte arrays serialize to base64, strings pass
 * through as they are, and string inputs or literals are decoded back to byte arrays. Any other
 * input or output becomes null.
 */
using System;

using Briraria.Platform.GraphQL.Services.Properties;

using GraphQL.Types;

using GraphQLParser.AST;

namespace Briraria.Platform.GraphQL.Services.Types.Scalars;

public class ByteArrayGraphType : ScalarGraphType
{
    public ByteArrayGraphType()
    {
        Name = "ByteArray";
        Description = Resources.ByteArray;
    }

    public override object? Serialize(object? value) => value switch
    {
        byte[] byteArray => Convert.ToBase64String(byteArray),
        string str => str,
        _ => null
    };

    public override object? ParseValue(object? value) => value is string str ? Convert.FromBase64String(str) : null;

    public override object? ParseLiteral(GraphQLValue value) => value is GraphQLStringValue str ? ParseValue(str.Value.ToString()) : null;
}
