/*
 * Holds the sort terms of one connection query and turns them into query operations: includes for
 * nested paths, a keyset where clause past cursor values, and the ordering chain. HighLevelItems
 * are the requested terms, and their paths are built in the constructor. OrderPKItems are the
 * primary-key terms, built lazily unless they are supplied. GetValues reads the same terms from a
 * loaded record, so cursor values line up by index with HighLevelItems, which is what AddWhere
 * expects. KeyRecords must be set before any full-text score term is turned into a member or an
 * ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters;
using Briraria.Platform.Storage.Ordering;
using Briraria.Platform.Storage.Predicates;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.GraphQL.Services.Ordering;

public class OrderItemsContainer
{
    private readonly IServiceProvider _serviceProvider;
    private OrderItem[]? _orderPKItems;
    public Type OrderItemType { get; set; }
    public List<OrderItem> HighLevelItems { get; set; }

    /// <summary>
    /// Built on first access from the type's static defaults, unless the constructor was given the
    /// items.
    /// </summary>
    public OrderItem[] OrderPKItems => _orderPKItems ??= OrderItem.GetOrderPKItemsWithEnsuredPaths(OrderItemType);
    public IEnumerable<IKeyRecord> KeyRecords { get; set; }

    public OrderItemsContainer(Type orderItemType, IServiceProvider serviceProvider,
        IEnumerable<OrderItem>? highLevelItems = null) : this(orderItemType, serviceProvider, highLevelItems, null)
    {
    }

    public OrderItemsContainer(Type orderItemType, IServiceProvider serviceProvider,
        IEnumerable<OrderItem>? highLevelItems, OrderItem[]? orderPkItems)
    {
        _serviceProvider = serviceProvider;
        OrderItemType = orderItemType;
        _orderPKItems = orderPkItems;
        InitHighLevelItems(highLevelItems);
    }

    private void InitHighLevelItems(IEnumerable<OrderItem>? highLevelItems)
    {
        if (highLevelItems != null)
        {
            HighLevelItems = new List<OrderItem>(highLevelItems);
        }
        else
        {
            HighLevelItems = new List<OrderItem>();
        }

        // Builds every term's path and direction now, so later calls can read BuiltPath, Direction
        // and the parts without checks.
        HighLevelItems.ForEach(item => { item.EnsurePathAndDirection(); });
    }

    /// <summary>
    /// Builds the keyset predicate as an OR over terms i of (term0 == v0 AND … AND term(i-1) ==
    /// v(i-1) AND term i beyond vi). Example: with terms Name Asc and Id Asc, going after ("B", 7),
    /// this gives Name &gt; "B" OR (Name == "B" AND Id &gt; 7). values needs an entry for each
    /// term, in the same order.
    /// </summary>
    private IQueryable<TEntity> AddWhere<TEntity>(
        IQueryable<TEntity> query, object[] values, bool after, bool isNullConsideredLowestValue
    )
    {
        var pe = Expression.Parameter(typeof(TEntity), "x");

        var seriesOrEquality = new List<Expression>();

        for (var itemCounter = 0; itemCounter < HighLevelItems.Count; itemCounter++)
        {
            var orderItem = HighLevelItems[itemCounter];

            var seriesAndEquality = new List<Expression>();
            //this is logic for one item (one row) comparison
            Expression? greaterThan;
            var value = values[itemCounter];
            var prop = GetMember(pe, orderItem);
            // "Beyond" means greater for Asc after or Desc before, and less otherwise. For
            // example, Desc with after uses LessThan.
            if ((orderItem.Direction is SortDirection.Asc) == after)
            {
                greaterThan = prop.GreaterThan(value, isNullConsideredLowestValue);
            }
            else
            {
                greaterThan = prop.LessThan(value, isNullConsideredLowestValue);
            }

            //this is logic for complete comparison as operation with several rows
            Expression? resultExpressionForCurrentItem;
            // When the comparison is null, nothing is collected for this term, neither equalities
            // nor the comparison.
            if (greaterThan != null)
            {
                var previousDifferentElements = HighLevelItems.Take(itemCounter);
                var previousIndex = 0;
                foreach (var previousDifferentElement in previousDifferentElements)
                {
                    // Reuses the outer variables for the preceding terms. previousIndex tracks the
                    // position in Take(itemCounter), while the loop variable itself is not read.
                    orderItem = HighLevelItems[previousIndex];
                    value = values[previousIndex];
                    prop = GetMember(pe, orderItem);

                    var singleEquality = Expression.Equal(prop, prop.ConvertedConstant(value));

                    seriesAndEquality.Add(singleEquality);

                    previousIndex++;
                }

                seriesAndEquality.Add(greaterThan);
            }

            resultExpressionForCurrentItem = seriesAndEquality.And();

            if (resultExpressionForCurrentItem != null)
            {
                seriesOrEquality.Add(resultExpressionForCurrentItem);
            }
        }

        var result = seriesOrEquality.Or();
        return query.Where(pe, result);
    }

    /// <summary>
    /// The sorted member of a term. An OrderLinkedInfo part reads the first record of the link's
    /// query, as the paged ordering does, so the member is nullable for a record without a link. A
    /// full-text score term reads the score of the record's key record, joined as OrderBy joins it.
    /// </summary>
    internal Expression GetMember(ParameterExpression pe, OrderItem orderItem)
    {
        Expression member = pe;
        if (orderItem.IsFtScore)
        {
            var info = orderItem.FtScoreInfo;
            // The join lambda's first parameter is replaced by the row parameter, which correlates
            // the key-record query with the current row. Selecting the score and taking
            // FirstOrDefault yields one score per row.
            var join = info.LambdaExpressionByPrimaryKeys(_serviceProvider, KeyRecords);
            var record = Expression.Parameter(info.KeyRecordType, "r");
            var scores = Expression.Call(typeof(Queryable), nameof(Queryable.Select),
                [info.KeyRecordType, info.ScorePropertyInfo.PropertyType],
                ParameterReplacer.ReplaceParameterRaw(join.Body, join.Parameters[0], pe),
                Expression.Lambda(Expression.Property(record, info.ScorePropertyInfo), record));
            return Expression.Call(typeof(Queryable), nameof(Queryable.FirstOrDefault),
                [info.ScorePropertyInfo.PropertyType], scores);
        }

        foreach (var part in orderItem.BuiltPathParts)
        {
            if (part is PropertyInfo propertyInfo)
            {
                member = member.Property(propertyInfo);
            }
            else if (part is OrderLinkedInfo linked)
            {
                var lambda = linked.GetLambdaExpressionForLinkedQueryable(_serviceProvider)!;
                // The link lambda's parameter is replaced by the member built so far, so the
                // linked query starts from the current nested object.
                var linkedQuery = ParameterReplacer.ReplaceParameterRaw(lambda.Body, lambda.Parameters[0], member);
                member = Expression.Call(typeof(Queryable), nameof(Queryable.FirstOrDefault), [linked.RelationType],
                    linkedQuery);
            }
        }

        // Only for terms with a link. A non-nullable value type such as int becomes int?, and a
        // type that is already nullable is left as it is.
        return orderItem.OrderLinkedInfo != null && member.Type.IsValueType && Nullable.GetUnderlyingType(member.Type) == null
            ? Expression.Convert(member, typeof(Nullable<>).MakeGenericType(member.Type))
            : member;
    }

    /// <summary>
    /// Sorts by full-text score: the key-record query from the join method is joined to the source
    /// and ordered by the lambda x =&gt; x.&lt;score property&gt; in the given direction.
    /// </summary>
    private IQueryable<TEntity> OrderBy<TEntity>(
        IQueryable<TEntity> source, FtScoreInfo ftScoreInfo, SortDirection sortDirection, IServiceProvider serviceProvider
    )
    {
        var pe = Expression.Parameter(ftScoreInfo.KeyRecordType, "x");

        var curExpression = Briraria.Platform.Storage.Extensions.ExpressionExtensions.Property(pe, ftScoreInfo.ScorePropertyInfo);
        var prop = Expression.Lambda(curExpression, pe);

        var leExpression =
            ftScoreInfo.LambdaExpressionByPrimaryKeys(serviceProvider, KeyRecords);

        return source.JoinAndOrderBy(leExpression, prop, sortDirection);
    }

    /// <summary>
    /// Compares terms by BuiltPath, so a requested term on a key path keeps its own direction and
    /// is not added twice.
    /// </summary>
    public void AddPKIfNeeded()
    {
        var addedItems = HighLevelItems.Select(i => i.BuiltPath).ToList();
        foreach (var defaultItem in OrderPKItems)
        {
            if (!addedItems.Contains(defaultItem.BuiltPath))
            {
                HighLevelItems.Add(defaultItem);
            }
        }
    }

    public string GetUniqueKey()
    {
        // For example, "Name|Asc|Id|Desc" for two terms, which identifies both the order and the
        // directions.
        return string.Join("|", HighLevelItems.Select(item => $"{item.BuiltPath}|{item.Direction}"));
    }

    public IQueryable<TEntity> AddOrderBy<TEntity>(
        IQueryable<TEntity> query, bool invert = false, bool preservePrevious = false
    )
    {
        // Terms are applied in list order. invert flips each direction.
        foreach (var highLevelItem in HighLevelItems)
        {
            var direction = highLevelItem.Direction;
            if (invert)
            {
                direction = direction.Invert();
            }

            if (highLevelItem.IsFtScore)
            {
                query = OrderBy(query, highLevelItem.FtScoreInfo, direction, _serviceProvider);
            }
            else
            {
                query = query.OrderBy(highLevelItem, direction, _serviceProvider);
            }
        }

        return query;
    }

    internal IQueryable<TEntity> AddOrderByAsRowNumberFullText<TEntity>(IQueryable<TEntity> query, OrderItem orderItem)
    {
        // Always ascending, whatever the item's own direction.
        return OrderBy(query, orderItem.FtScoreInfo, SortDirection.Asc, _serviceProvider);
    }

    public IQueryable<TEntity> AddWhereAfter<TEntity>(
        IQueryable<TEntity> query, object[] afterValues, bool isNullConsideredLowestValue
    )
    {
        return AddWhere(query, afterValues, true, isNullConsideredLowestValue);
    }

    public IQueryable<TEntity> AddWhereBefore<TEntity>(
        IQueryable<TEntity> query, object[] beforeValues, bool isNullConsideredLowestValue
    )
    {
        return AddWhere(query, beforeValues, false, isNullConsideredLowestValue);
    }

    public object[] GetValues(object record)
    {
        // One value per term, in HighLevelItems order, matching the index layout that AddWhere
        // reads.
        return HighLevelItems.Select(item => item.GetRecordDeepValue(record, _serviceProvider)).ToArray();
    }

    public IQueryable<TEntity> IncludeUsedEntities<TEntity>(IQueryable<TEntity> query) where TEntity : class
    {
        // Score terms are skipped, since they have no navigation path to include.
        var orderItems = HighLevelItems.Where(x => !x.IsFtScore);
        foreach (var orderItem in orderItems)
        {
            var orderPartsCount = orderItem.BuiltPathPartsStrings.Count;
            // Only nested paths need an include; the last part is the sorted field, so it is left
            // out. A path through a link reads its value with the link's query instead.
            if (orderPartsCount > 1 && orderItem.OrderLinkedInfo == null)
            {
                // For example, the names ["Author", "Name"] give Include("Author").
                var includeString = string.Join(".", orderItem.BuiltPathPartsStrings.Take(orderPartsCount - 1));
                query = query.Include(includeString);
            }
        }

        return query;
    }
}
