/*
 * Combines several enum flag values into one enum value by OR-ing their Int32 conversions, either
 * for a generic T or for an enum type given at run time. Example: flags 1 and 4 give ret = 5,
 * which Enum.ToObject turns back into the enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.GraphQL.Services.Extensions;

internal static class EnumExtensions
{
    internal static T? FromFlagsArrayByType<T>(IEnumerable<T> flags)
        where T : struct, Enum
    {
        // An empty sequence yields null rather than the zero value of T.
        if (!flags.Any())
            return null;

        int ret = 0;
        foreach (var flag in flags)
            ret |= Convert.ToInt32(flag);

        return (T)Enum.ToObject(typeof(T), ret);
    }

    internal static object? FromFlagsArray(object[] flags, Type enumType)
    {
        if (!enumType.IsEnum || !enumType.IsValueType)
        {
            if (flags.Length == 0)
                return null;
        }
        int ret = 0;
        foreach (var flag in flags)
            ret |= Convert.ToInt32(flag);

        return Convert.ChangeType(Enum.ToObject(enumType, ret), enumType);
    }
}
