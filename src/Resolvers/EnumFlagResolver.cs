/*
 * Resolves a GraphQL field by reading an enum property from the source object through reflection
 * and returning it as a list of values produced by ToFlagsArray. The property is either given up
 * front or looked up by name on the first call. A missing property or a null value yields null.
 */
using GraphQL.Resolvers;
using System.Reflection;
using Briraria.Platform.GraphQL.Extensions;

namespace Briraria.Platform.GraphQL.Services.Resolvers;

internal class EnumFlagResolver<TEnum> : IFieldResolver
    where TEnum : struct, Enum
{
    private PropertyInfo? _propertyInfo;
    private string? _propertyName;

    public EnumFlagResolver(PropertyInfo propertyInfo)
    {
        _propertyInfo = propertyInfo;
    }

    public EnumFlagResolver(string propertyName)
    {
        _propertyName = propertyName;
    }

    public ValueTask<object?> ResolveAsync(global::GraphQL.IResolveFieldContext context)
    {
        if (_propertyInfo == null && _propertyName != null)
        {
            // The lookup uses the runtime type of the current source. A found property is kept for
            // all later calls on this instance. A failed lookup leaves the field null, so the next
            // call tries again.
            _propertyInfo = context.Source.GetType().GetProperty(_propertyName);
        }

        List<TEnum>? result = null;
        if (_propertyInfo != null)
        {
            var value = _propertyInfo.GetValue(context.Source);
            if (value != null)
            {
                result = ((TEnum)value).ToFlagsArray().ToList();
            }
        }
        return new ValueTask<object?>(result);
    }
}
