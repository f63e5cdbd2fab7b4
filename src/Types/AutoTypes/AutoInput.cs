/*
 * Builds a GraphQL input type from the properties of T; the parameterless constructor names it
 * after T with "Input" appended. Flag-enum properties and properties marked with
 * StringAsEnumAttribute get custom graph types. These are wrapped in NonNullGraphType unless the
 * property is Nullable<>. CreateField records the names of StringAsEnum fields, and
 * ParseDictionary later uses them to turn those input values into strings before converting the
 * dictionary to T.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq.Expressions;

using GraphQL;
using GraphQL.Types;
using GraphQL.Resolvers;

using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Types.Scalars;
using Briraria.Platform.GraphQL.Services.Resolvers;

namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class AutoInput<T> : AutoRegisteringInputObjectGraphType<T>
{
    // модификаторы StringAsEnum
    List<string> _convertedNames = new List<string>();

    public AutoInput()
    {
        Name = typeof(T).Name + "Input";
    }

    /// <summary>
    /// This constructor does not set Name, unlike the parameterless one.
    /// </summary>
    public AutoInput(params Expression<Func<T, object>>[] excludedProperties)
        :base(excludedProperties)
    {
    }

    protected override FieldType CreateField(MemberInfo memberInfo)
    {
        if(memberInfo is PropertyInfo pi)
        {
            var isNullable = pi.PropertyType.IsNullable();
            // For a Nullable<TEnum> property the enum itself is examined, and the nullability only
            // decides whether NonNullGraphType wraps the result.
            var propType = isNullable ? Nullable.GetUnderlyingType(pi.PropertyType) : pi.PropertyType;
            if(propType.IsEnumFlag())
            {
                var newType = propType.MakeEnumFlagGraphType();
                        
                if(!isNullable)
                    newType = typeof(NonNullGraphType<>).MakeGenericType(newType);
                        
                return new FieldType { Type = newType, Name = pi.Name };
            }
            else
            {
                var attr = pi.GetCustomAttribute<StringAsEnumAttribute>();
                if(attr != null)
                {
                    var newType = typeof(BrirariaEnumerationGraphType<>).MakeGenericType(attr.EnumType);

                    if(!isNullable)
                        newType = typeof(NonNullGraphType<>).MakeGenericType(newType);

                    // The name is stored with a lower-case first letter, the form ParseDictionary
                    // looks up as a key.
                    _convertedNames.Add(pi.Name.ToFirstLetterLowerCase());

                    return new FieldType { Type = newType, Name = pi.Name };
                }
            }
        }

        return base.CreateField(memberInfo);
    }

    /// <summary>
    /// Обработка типов StringAsEnum (на самом деле приходят всегда строки).
    /// </summary>
    public override object? ParseDictionary(IDictionary<string, object?> value)
    {
        if(value == null)
            return null;

        // корректизуем преобразованные имена
        _convertedNames.ForEach(x =>
        {
            // Missing keys and null values are left untouched; any other value is replaced by its
            // ToString result.
            if (value.TryGetValue(x, out var item) && item != null)
                value[x] = item.ToString();
        });

        // если не указан тип - просто возвращаем
        if(typeof(T) == typeof(object))
            return value;

        // валим во внутренний алгоритм
        return value.ToObject(typeof(T), this);
    }
}
