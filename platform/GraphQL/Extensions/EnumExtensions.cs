namespace Briraria.Platform.GraphQL.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The single-bit values of a flags enum that are set in the value, in declaration order.
    /// </summary>
    public static IEnumerable<TEnum> ToFlagsArray<TEnum>(this TEnum value) where TEnum : struct, Enum
    {
        var bits = Convert.ToUInt64(value);
        return Enum.GetValues<TEnum>()
            .Where(flag => Convert.ToUInt64(flag) is var f && f != 0 && (f & (f - 1)) == 0 && (bits & f) == f)
            .Distinct()
            .ToList();
    }
}
