/*
 * Renames the DateTime scalar and parses string literals and variables with invariant culture,
 * reading text without an offset as UTC and converting the result to UTC. DateTime values pass
 * through unchanged, null stays null, and any other input raises the base conversion error.
 */
using System;
using System.Globalization;

using GraphQL;
using GraphQL.Types;

using GraphQLParser;
using GraphQLParser.AST;

namespace Briraria.Platform.GraphQL.Services.Types.Scalars;

public class BrirariaDateTimeGraphType : DateTimeGraphType
{
    public BrirariaDateTimeGraphType()
    {
        Name = "DateTime";
    }

    public override object? ParseLiteral(GraphQLValue value)
    {
        return value switch
        {
            GraphQLStringValue date => ParseDate(date.Value),
            GraphQLNullValue => null,
            _ => ThrowLiteralConversionError(value)
        };
    }

    public override object? ParseValue(object? value) => value switch
    {
        null => null,
        DateTime dt => dt,
        string s => ParseDate(s),
        _ => ThrowValueConversionError(value)
    };

    private static DateTime ParseDate(ROM stringValue)
    {
        // AssumeUniversal reads offset-less text as UTC, and AdjustToUniversal converts text that
        // carries an offset to UTC.
        const DateTimeStyles styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;

        if (DateTime.TryParse(stringValue, DateTimeFormatInfo.InvariantInfo, styles, out DateTime parsedDateTime))
        {
            return parsedDateTime;
        }

        throw new FormatException($"Could not parse date. Value: {stringValue}");
    }
}
