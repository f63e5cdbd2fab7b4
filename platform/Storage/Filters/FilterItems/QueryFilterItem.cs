using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Storage.Attributes;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.OperationSets;
using Briraria.Platform.Storage.Middleware;
using static Briraria.Platform.Storage.Filters.FilterItems.FilterExpressions;

namespace Briraria.Platform.Storage.Filters.FilterItems;

/// <summary>
/// Filter tree of a filter object over the entity (or component) interface <see cref="EntityType"/>.
/// The filter's non-null public properties are AND-ed; each is, by name and type:
/// <list type="bullet">
/// <item><c>And</c> / <c>Or</c> (a list of filters of the same entity): AND / OR of the items;</item>
/// <item>an operation set (<see cref="SimpleOperationSet"/>): its operations on the entity property of the same
/// name (declared by the interface of the filter property's <see cref="PropertyOwnerAttribute"/>, if it has one);
/// an <see cref="FTGroupOperationSet"/> is a full-text search of the field group of that name;</item>
/// <item><see cref="XToOneOperationSet{TQueryFilter}"/>: Matches / IsNull of the link property of that name;</item>
/// <item><see cref="CollectionOperationSet{TQueryFilter}"/>: Exists / All / NotExist / Count of the set property
/// of that name; with <see cref="PolymorphicAttribute"/> on the filter property the set is the attribute's
/// linked queryable of the entity instead (many-to-any: one such property per linked entity);</item>
/// <item>another filter: of a component, applied to the entity property of that name; or, when it is a filter
/// of this entity type (a many-to-any filter), applied to the same row.</item>
/// </list>
/// Full-text searches are allowed only on the entity itself (and in its And/Or lists).
/// </summary>
public class QueryFilterItem : FilterItem
{
    private readonly List<FilterItem> _items = [];
    private IReadOnlyList<PropertyInfo>? _keyProperties;

    public QueryFilterItem(object? filter, Type entityType)
        : this(filter == null ? null : filter as QueryFilter
            ?? throw new ArgumentException($"{filter.GetType()} is not a {nameof(QueryFilter)}.", nameof(filter)),
            entityType, true)
    {
    }

    internal QueryFilterItem(QueryFilter? filter, Type entityType, bool entityLevel)
    {
        EntityType = entityType;
        if (filter != null)
            foreach (var property in filter.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.GetIndexParameters().Length == 0 && property.GetValue(filter) is { } value)
                    _items.AddRange(CreateItems(property, value, entityLevel));
        RecalculateTreeContainsFullText();
    }

    public Type EntityType { get; }

    /// <summary>Primary key of <see cref="EntityType"/>, see <see cref="GetKeyProperties"/>.</summary>
    public IReadOnlyList<PropertyInfo> EntityInterfacePrimaryKeyProperties => _keyProperties ??= GetKeyProperties(EntityType);

    public bool TreeContainsFullText { get; private set; }

    /// <summary>All nodes below this one, depth first.</summary>
    public IEnumerable<FilterItem> ChildrenDeep => Descendants(this);

    public void RecalculateTreeContainsFullText()
        => TreeContainsFullText = ChildrenDeep.OfType<ComparisonFilterItem>().Any(x => x.IsFullText);

    internal override IEnumerable<FilterItem> Children => _items;

    internal override Expression? GetPredicate(Expression target, ProviderArgs args)
        => And(_items.Select(i => i.GetPredicate(target, args)));

    /// <summary>
    /// Primary-key properties of an entity interface: those marked [Key] (in declaration order), else the
    /// property Id.
    /// </summary>
    internal static IReadOnlyList<PropertyInfo> GetKeyProperties(Type entityType)
    {
        var properties = entityType.GetProperties()
            .Concat(entityType.IsInterface ? entityType.GetInterfaces().SelectMany(i => i.GetProperties()) : []).ToList();
        var keys = properties.Where(p => p.IsDefined(typeof(KeyAttribute), true)).ToList();
        return keys.Count > 0 ? keys : properties.Where(p => p.Name == "Id").Take(1).ToList();
    }

    private static IEnumerable<FilterItem> Descendants(FilterItem item)
        => item.Children.SelectMany(child => Descendants(child).Prepend(child));

    private IEnumerable<FilterItem> CreateItems(PropertyInfo property, object value, bool entityLevel)
    {
        if (property.Name is "And" or "Or" && value is IEnumerable<QueryFilter> filters)
            return [new LogicalFilterItem(property.Name == "Or",
                filters.Select(f => new QueryFilterItem(f, EntityType, entityLevel)).ToList())];

        if (value is FTGroupOperationSet group)
            return group.FullText is { } text ? [FullText(null, property.Name, text, entityLevel)] : [];

        if (value is SimpleOperationSet set)
        {
            var member = GetMember(property);
            return set.GetType().GetProperties()
                .Select(op => (op.Name, Value: op.GetValue(set)))
                .Where(op => op.Value != null)
                .Select(op => op.Name == "FullText"
                    ? FullText(member, property.Name, (string)op.Value!, entityLevel)
                    : new ComparisonFilterItem(member, property.Name, op.Name, op.Value!))
                .ToList();
        }

        var definition = value.GetType().IsGenericType ? value.GetType().GetGenericTypeDefinition() : null;
        if (definition == typeof(XToOneOperationSet<>))
        {
            var member = GetMember(property);
            return [new ToOneFilterItem(member, Nested(value, "Matches", member.PropertyType), (bool?)Get(value, "IsNull"))];
        }

        if (definition == typeof(CollectionOperationSet<>))
        {
            var polymorphic = property.GetCustomAttribute<PolymorphicAttribute>();
            Func<Expression, ProviderArgs, Expression> getSet;
            Type elementType;
            if (polymorphic != null)
            {
                elementType = polymorphic.RelationType;
                getSet = (target, args) => Apply(polymorphic.GetLambdaExpressionForLinkedQueryable()(args.ServiceProvider), target);
            }
            else
            {
                var member = GetMember(property);
                elementType = GetElementType(member.PropertyType)
                    ?? throw new NotSupportedException($"{EntityType.Name}.{member.Name} is not a set.");
                getSet = (target, _) => Expression.Property(target, member);
            }
            return [new CollectionFilterItem(getSet, elementType, Nested(value, "Exists", elementType),
                Nested(value, "All", elementType), Nested(value, "NotExist", elementType), Get(value, "Count"))];
        }

        if (value is QueryFilter nested)
        {
            if (GetFilterEntityType(nested.GetType())?.IsAssignableFrom(EntityType) == true)
                return [new QueryFilterItem(nested, EntityType, false)];
            var member = GetMember(property);
            return [new MemberFilterItem(member, new QueryFilterItem(nested, member.PropertyType, false))];
        }

        throw new NotSupportedException($"Filter property {property.DeclaringType?.Name}.{property.Name} " +
                                        $"of type {property.PropertyType.Name} is not supported.");
    }

    private ComparisonFilterItem FullText(PropertyInfo? member, string name, string text, bool entityLevel)
        => entityLevel ? new ComparisonFilterItem(member, name, "FullText", text)
            : throw new NotSupportedException($"Full-text search on {name} is supported only on the filtered entity itself.");

    /// <summary>
    /// The entity property of a filter property's name; a <see cref="PropertyOwnerAttribute"/> on the filter
    /// property names the interface that declares it (an extension's).
    /// </summary>
    private PropertyInfo GetMember(PropertyInfo property)
        => FindProperty(property.GetCustomAttribute<PropertyOwnerAttribute>()?.OwnerType ?? EntityType, property.Name)
           ?? throw new InvalidOperationException($"{EntityType.Name} has no property {property.Name} to filter by.");

    private static object? Get(object value, string name) => value.GetType().GetProperty(name)!.GetValue(value);

    private static QueryFilterItem? Nested(object value, string name, Type entityType)
        => Get(value, name) is QueryFilter filter ? new QueryFilterItem(filter, entityType, false) : null;

    private static Type? GetFilterEntityType(Type? type)
    {
        for (; type != null; type = type.BaseType)
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(QueryFilter<>))
                return type.GenericTypeArguments[0];
        return null;
    }
}
