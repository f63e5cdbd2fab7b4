using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using static Briraria.Platform.Storage.Filters.FilterItems.FilterExpressions;

namespace Briraria.Platform.Storage.Filters.FilterItems;

/// <summary>
/// One operation of an operation set on one member (e.g. Name.Contains "ab"), or a full-text search
/// of a property or of a field group (<see cref="EntityProperty"/> null).
/// </summary>
public class ComparisonFilterItem : FilterItem
{
    private readonly string _operation;
    private readonly object _value;

    internal ComparisonFilterItem(PropertyInfo? entityProperty, string propertyName, string operation, object value)
    {
        EntityProperty = entityProperty;
        PropertyName = propertyName;
        _operation = operation;
        _value = value;
    }

    /// <summary>Entity interface property compared; null for a full-text field group.</summary>
    public PropertyInfo? EntityProperty { get; }

    /// <summary>Name of the property, or of the field group.</summary>
    public string PropertyName { get; }

    public bool IsFullText => _operation == "FullText";

    public string FullTextValue => IsFullText ? (string)_value : throw new InvalidOperationException("Not a full-text comparison.");

    /// <summary>The operation sets carry no full-text options, so this stays null.</summary>
    public object? FullTextQueryOptions { get; }

    /// <summary>Index results: the full-text condition keeps the rows whose key is among its batch hits.</summary>
    public FullTextData? FullTextData { get; set; }

    /// <summary>When set, the full-text condition keeps the rows whose key is among these hits.</summary>
    public IEnumerable<FullTextResultHit>? AllFullTextResultHit { get; set; }

    /// <summary>Drops the full-text condition (the rows are then limited by a join with the hit keys).</summary>
    public bool SkipFilter { get; set; }

    internal override Expression? GetPredicate(Expression target, ProviderArgs args)
    {
        if (IsFullText)
            return SkipFilter ? null : GetFullTextPredicate(target);

        var member = target.Property(EntityProperty!);
        var type = member.Type;
        switch (_operation)
        {
            case "IsNull":
                return (bool)_value ? Expression.Equal(member, Expression.Constant(null, type))
                    : Expression.NotEqual(member, Expression.Constant(null, type));
            case "IsNullOrEmpty":
                var isNullOrEmpty = Expression.Call(typeof(string), nameof(string.IsNullOrEmpty), null, member);
                return (bool)_value ? isNullOrEmpty : Expression.Not(isNullOrEmpty);
            case "In":
            case "NotIn":
                var values = ((System.Collections.IEnumerable)_value).Cast<object>().ToList();
                var array = Array.CreateInstance(type, values.Count);
                for (var i = 0; i < values.Count; i++)
                    array.SetValue(ConvertValue(values[i], type), i);
                var contains = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [type],
                    Parameter(array, array.GetType()), member);
                return _operation == "In" ? contains : Expression.Not(contains);
            case "HasFlag":
                var underlying = Enum.GetUnderlyingType(Nullable.GetUnderlyingType(type) ?? type);
                var bitsType = Nullable.GetUnderlyingType(type) != null ? typeof(Nullable<>).MakeGenericType(underlying) : underlying;
                var flag = Expression.Convert(Parameter(Convert.ChangeType(_value, underlying), underlying), bitsType);
                return Expression.Equal(Expression.And(Expression.Convert(member, bitsType), flag), flag);
        }

        var value = Parameter(ConvertValue(_value, type), type);
        if (type != typeof(string))
            return Compare(_operation, member, value);

        return _operation switch
        {
            "Equal" or "NotEqual" => Compare(_operation, member, value),
            "Greater" or "GreaterOrEqual" or "Less" or "LessOrEqual" => Compare(_operation,
                Expression.Call(typeof(string), nameof(string.Compare), null, member, value), Expression.Constant(0)),
            "Contains" or "StartsWith" or "EndsWith" => StringCall(_operation, member, value),
            "NotContains" or "NotStartsWith" or "NotEndsWith" => Expression.Not(StringCall(_operation[3..], member, value)),
            "Like" => Like(member, value),
            "NotLike" => Expression.Not(Like(member, value)),
            "Matches" => Expression.Call(typeof(Regex), nameof(Regex.IsMatch), null, member, value),
            _ => throw new NotSupportedException($"Unknown string operation '{_operation}'.")
        };
    }

    private static Expression StringCall(string method, Expression member, Expression value)
        => Expression.Call(member, typeof(string).GetMethod(method, [typeof(string)])!, value);

    private static Expression Like(Expression member, Expression pattern)
        => Expression.Call(typeof(DbFunctionsExtensions), nameof(DbFunctionsExtensions.Like), null,
            Expression.Property(null, typeof(EF), nameof(EF.Functions)), member, pattern);

    /// <summary>
    /// "Primary key in the hit keys": a Contains for one key property, an OR of key equalities otherwise.
    /// </summary>
    private Expression GetFullTextPredicate(Expression target)
    {
        var hits = AllFullTextResultHit ?? FullTextData?.BatchHits
            ?? throw new NotSupportedException(
                $"The full-text condition on {PropertyName} can be applied only with the results of the full-text index.");
        var keyProperties = QueryFilterItem.GetKeyProperties(target.Type);
        var keys = hits.Select(h => h.GetKeyValues(keyProperties)).ToList();
        if (keys.Count == 0)
            return Expression.Constant(false);

        if (keyProperties.Count == 1)
        {
            var type = keyProperties[0].PropertyType;
            var array = Array.CreateInstance(type, keys.Count);
            for (var i = 0; i < keys.Count; i++)
                array.SetValue(keys[i][0], i);
            return Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [type],
                Parameter(array, array.GetType()), Expression.Property(target, keyProperties[0]));
        }

        return Combine(keys.Select(key => Combine(keyProperties.Select((p, i) =>
                (Expression)Expression.Equal(Expression.Property(target, p), Parameter(key[i], p.PropertyType))).ToList(),
            Expression.AndAlso)!).ToList(), Expression.OrElse)!;
    }
}
