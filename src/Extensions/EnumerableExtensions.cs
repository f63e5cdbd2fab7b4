/*
 * Computes an order-independent hash of a sequence by XOR-ing a caller-supplied hash of each
 * element; a null sequence hashes to 0.
 */
using System;
using System.Collections.Generic;

namespace Briraria.Platform.GraphQL.Services.Extensions
{
    public static class EnumerableExtensions
    {
        public static int GetHash<T>(this IEnumerable<T>? enumerable, Func<T, int> getHashCode)
        {
            int result = 0;
            if (enumerable is null)
                return result;
            foreach (var value in enumerable)
                result ^= getHashCode(value);
            return result;
        }
    }
}
