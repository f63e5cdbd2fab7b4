using Briraria.Platform.GraphQL.Services.Extensions;

using Briraria.Platform.GraphQL.Services.Types.Scalars;
using GraphQL;
using GraphQL.Execution;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Types;

public class BrirariaInputObjectGraphType : InputObjectGraphType
{
    /// <summary>
    /// Array values whose first element is a flags enum are folded into one combined flag value
    /// before the base parse. The type of the first element decides for the whole array; an empty
    /// array of a flags enum field (the enum taken from the field's type) gives no flag.
    /// </summary>
    public override object? ParseDictionary(IDictionary<string, object?> value)
    {
        foreach (var key in value.Keys)
        {
            if (value[key]?.GetType().IsArray == true && value[key] is IEnumerable<object> source && source.Any()) 
            {
                var first = source.FirstOrDefault()?.GetType();
                if (first is not null && first.IsEnumFlag())
                {
                    var arr = source.ToArray();
                    var flagCombo = EnumExtensions.FromFlagsArray(arr, first);
                    value[key] = flagCombo;
                }
            }
            else if (value[key] is object[] { Length: 0 } && GetField(key)?.ResolvedType?.GetNamedType().GetType() is { IsGenericType: true } gt
                     && gt.GetGenericTypeDefinition() == typeof(BrirariaEnumerationGraphType<>) && gt.GetGenericArguments()[0].IsEnumFlag())
                value[key] = Activator.CreateInstance(gt.GetGenericArguments()[0]);
        }
        return base.ParseDictionary(value);
    }
}
