/*
 * Describes one sort term as an object graph. The single property that has a value names the sort
 * field, and nested order items may continue the path down to a SortDirection.
 * EnsurePathAndDirection walks this graph once through _ConstructPath, producing three things: a
 * list of PropertyInfo and OrderLinkedInfo parts, the matching property names, and a dotted path.
 * GetDirectionDeep then follows those names to find the direction. GetRecordDeepValue replays the
 * parts against a loaded record to read the sort value for a cursor.
 * GetOrderPKItemsWithEnsuredPaths builds the primary-key terms from a static factory field on the
 * concrete order item type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Properties;
using Briraria.Platform.Storage.Attributes;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters.Attributes;
using Briraria.Platform.Storage.Ordering;

namespace Briraria.Platform.GraphQL.Services.Ordering;

public abstract class OrderItem
{
    public List<object> BuiltPathParts { get; set; }
    public OrderLinkedInfo OrderLinkedInfo { get; set; }
    public FtScoreInfo FtScoreInfo { get; set; }
    public List<string> BuiltPathPartsStrings { get; set; }
    /// <summary>
    /// True only when the last path name is "_FtScore". Before the names are built, the null list
    /// yields null and therefore false.
    /// </summary>
    public bool IsFtScore => BuiltPathPartsStrings?.Last() == "_FtScore";
    public string BuiltPath { get; set; }

    public SortDirection Direction { get; private set; }

    /// <summary>
    /// Follows the path names from this object, reading each property in turn. A SortDirection ends
    /// the walk. A nested OrderItem switches the type used for the next name. A null means no
    /// direction was given. Example: for the names ["Author", "Name"], reading Author yields an
    /// OrderItem, and reading Name on it yields Asc.
    /// </summary>
    private SortDirection GetDirectionDeep()
    {
        var type = GetType();
        var currentObj = (object)this;
        foreach (var currentPart in BuiltPathPartsStrings)
        {
            currentObj = type.GetProperty(currentPart)!.GetValue(currentObj);
            if (currentObj is SortDirection direction)
            {
                return direction;
            }

            if (currentObj is OrderItem)
            {
                type = currentObj.GetType();
                continue;
            }

            if (currentObj == null)
            {
                throw new ArgumentException(Resources.OrderByNotSet);
            }

            throw new NotSupportedException(currentObj.GetType().FullName);
        }

        // Reached when the names run out before a direction is found, for example with an empty
        // path.
        throw new ArgumentException(Resources.OrderByNotSet);
    }

    public void EnsurePathAndDirection()
    {
        // OrderLinkedInfo stays null for terms without a polymorphic link, so those terms are
        // rebuilt on each call, from the same property values.
        if (BuiltPathParts == null || BuiltPathPartsStrings == null || OrderLinkedInfo == null)
        {
            BuiltPathPartsStrings = new List<string>();
            BuiltPathParts = _ConstructPath(BuiltPathPartsStrings);
            BuiltPath = string.Join(".", BuiltPathPartsStrings);
            // The direction must be read after the names exist, because GetDirectionDeep walks
            // them.
            Direction = GetDirectionDeep();
        }
    }

    public object? GetRecordDeepValue(object record, IServiceProvider? serviceProvider = null)
    {
        object? currentObj = record;
        // An OrderLinkedInfo part reads the first record of the link's query, as the paged
        // ordering does. A null on the way yields null, not an error.
        foreach (var part in BuiltPathParts)
        {
            if (currentObj == null)
            {
                return null;
            }

            if (part is OrderLinkedInfo linked)
            {
                // The link lambda is compiled and invoked on the current object for each call. The
                // first element of its result is taken, or null if there is none. A path
                // containing a link needs a non-null serviceProvider.
                currentObj = ((IEnumerable)linked.GetLambdaExpressionForLinkedQueryable(serviceProvider!)!.Compile()
                    .DynamicInvoke(currentObj)!).Cast<object>().FirstOrDefault();
            }
            else if (part is PropertyInfo propertyInfo)
            {
                // Each PropertyInfo belongs to the entity's owner type, as resolved in
                // _ConstructPath, so it reads directly from the record rather than from the order
                // input.
                currentObj = propertyInfo.GetValue(currentObj);
            }
        }

        return currentObj;
    }


    public static OrderItem[] GetOrderPKItemsWithEnsuredPaths(Type orderItemType)
    {
        // Reads a public static Func<OrderItem[]> field from the given type. Calling it returns
        // fresh items, whose paths are built here. A missing field or a field of another type
        // throws.
        if (orderItemType.GetField(CSNames.OrderItem_OrderByDefaultItems, BindingFlags.Public | BindingFlags.Static)?
                .GetValue(null) is not Func<OrderItem[]> func)
        {
            throw new InvalidOperationException("Не удалось получить сортировку по первичному ключу.");
        }

        var result = func();

        foreach (var orderItem in result)
        {
            orderItem.EnsurePathAndDirection();
        }

        return result;
    }

    /// <summary>
    /// Builds the path from the first property, in the order reflection lists them, that has a
    /// non-null value. Every branch stops the loop after that property, so one item contributes one
    /// field. Names go into the list passed in, which is shared through the recursion, so nested
    /// names accumulate as one path. The result is stored on this item as well, so each nested item
    /// keeps its own sub-path.
    /// </summary>
    public List<object> _ConstructPath(List<string> resultPartsStrings)
    {
        var result = new List<object>();
        var currentType = GetType();
        var currentProps = currentType.GetProperties();
        foreach (var propertyInfo in currentProps)
        {
            var propValue = propertyInfo.GetValue(this);
            if (propValue == null)
            {
                continue;
            }

            resultPartsStrings.Add(propertyInfo.Name);
            var polymorphicAttr = propertyInfo.GetCustomAttributes(false).OfType<PolymorphicAttribute>()
                .FirstOrDefault();
            if (polymorphicAttr is not null && propValue is OrderItem orderItem)
            {
                if (!polymorphicAttr.IsEmpty)
                {
                    // With a non-empty polymorphic attribute, the link built from the attribute
                    // becomes this item's link and is added as a part ahead of the nested parts.
                    OrderLinkedInfo = new OrderLinkedInfo()
                    {
                        GetLambdaExpressionForLinkedQueryable =
                            polymorphicAttr.GetLambdaExpressionForLinkedQueryable(),
                        RelationType = polymorphicAttr.RelationType
                    };
                }

                result.Add(OrderLinkedInfo);

                result.AddRange(orderItem._ConstructPath(resultPartsStrings));

                // With an empty attribute, the part added above was this item's current link,
                // which may be null. Afterwards the nested item's link is copied up, so the top
                // item reports a link found anywhere below it.
                if (polymorphicAttr.IsEmpty)
                {
                    OrderLinkedInfo = orderItem.OrderLinkedInfo;
                }

                break;
            }

            if (propertyInfo.Name == "_FtScore")
            {
                // Single requires exactly one FtScoreAttribute on the property. No part is added,
                // because score sorting is done through a join rather than a member path.
                var ftScoreAttr = propertyInfo.GetCustomAttributes(false).OfType<FtScoreAttribute>().Single();
                FtScoreInfo = new FtScoreInfo(ftScoreAttr);
                break;
            }

            var propertyOwnerAttribute = propertyInfo.GetCustomAttributes(false).OfType<PropertyOwnerAttribute>()
                .FirstOrDefault();
            if (propertyOwnerAttribute is null)
            {
                throw new ArgumentNullException(nameof(PropertyOwnerAttribute));
            }

            // Maps the order input's property to the same-named property on the entity type named
            // by PropertyOwnerAttribute. Parts are therefore entity members, not order-input
            // members.
            var pi = propertyOwnerAttribute.OwnerType.GetRequiredProperty(propertyInfo.Name);
            result.Add(pi);
            if (propValue is not OrderItem value)
            {
                break;
            }

            result.AddRange(value._ConstructPath(resultPartsStrings));

            break;
        }

        BuiltPathParts = result;
        return result;
    }
}
