namespace Briraria.Platform.GraphQL.Services.Extensions
{
    /// <summary>
    /// Removes trailing zeros without changing the numeric value.
    /// </summary>
    public static class DecimalExtensions
    {
        /// <summary>
        /// Метод убирает лишние нули в дробной части числа
        /// </summary>
        public static decimal Normalize(this decimal value)
        {
            // Dividing by one with 28 decimal places makes the result take the smallest scale that
            // still holds the value, for example 1.500m becomes 1.5m.
            return value / 1.0000000000000000000000000000m;
        }
    }
}
