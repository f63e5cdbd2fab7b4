/*
 * Renames the Decimal scalar and passes decimal inputs through the Normalize extension, while
 * every other value is converted to decimal by the library value converter.
 */
using Briraria.Platform.GraphQL.Services.Extensions;

using GraphQL;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Types.Scalars;

public class BrirariaDecimalGraphType : DecimalGraphType
{
    public BrirariaDecimalGraphType()
    {
        Name = "Decimal";
    }

    public override object? ParseValue(object? value)
    {
        return value switch
        {
            decimal dec => dec.Normalize(),
            _ => ValueConverter.ConvertTo(value, typeof(decimal))
        };
    }
}
