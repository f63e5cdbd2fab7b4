/*
 * Represents durations as whole microsecond counts. TimeSpans serialize to their ticks divided by
 * ticks per microsecond, and int or long inputs and integer literals become TimeSpans. Raw int and
 * long values serialize unchanged, and unsupported values become null, except literals, which
 * throw the conversion error.
 */
using System;

using Briraria.Platform.GraphQL.Services.Properties;

using GraphQL.Types;

using GraphQLParser.AST;

namespace Briraria.Platform.GraphQL.Services.Types.Scalars;

public class TimeSpanMicrosecondsGraphType : ScalarGraphType
{
    public TimeSpanMicrosecondsGraphType()
    {
        Name = "Microseconds";
        Description = Resources.Microseconds;
    }

    public override object? Serialize(object? value)
    {
        // Integer division drops sub-microsecond ticks: 25 ticks, which is 2.5 microseconds,
        // serializes as 2.
        return value switch
        {
            TimeSpan timeSpan => timeSpan.Ticks / TimeSpan.TicksPerMicrosecond,
            int i => i,
            long l => l,
            _ => null,
        };
    }

    public override object? ParseValue(object? value)
    {
        return value switch
        {
            int i => TimeSpan.FromTicks(i * TimeSpan.TicksPerMicrosecond),
            long l => TimeSpan.FromTicks(l * TimeSpan.TicksPerMicrosecond),
            TimeSpan timeSpan => timeSpan,
            _ => null,
        };
    }

    public override object? ParseLiteral(GraphQLValue value)
    {
        switch (value)
        {
            case GraphQLIntValue intVal:
                // An integer literal too large for long falls through to the conversion error.
                if (long.TryParse(intVal.Value, out var intValue))
                {
                    return TimeSpan.FromTicks(intValue * TimeSpan.TicksPerMicrosecond);
                }
                break;
            case GraphQLNullValue:
                return null;
        }

        return ThrowLiteralConversionError(value);
    }
}
