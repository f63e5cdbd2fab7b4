/*
 * Extends IQueryable with ordering, filtering, joining and cursor-style paging, mostly by
 * rewriting the query's expression tree and handing the result back to the same provider. The
 * ordering overloads turn a property path into a member-access lambda and let the OrderBy or
 * LeftJoinAndOrderBy visitors splice it into the source expression. Paging checks
 * after/first/before/last, turns them into a skip, a take and an inversion flag, applies the
 * container's ordering, then reverses the fetched page when it was read backwards. Row lookup
 * builds a KeyRecord type at runtime from the key columns plus an int slot. It projects each
 * entity into that record with a row-number window call and filters by key values to find a row's
 * position.
 */
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Visitors;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Thinktecture;
using Thinktecture.EntityFrameworkCore;
using GraphQLParser.AST;
using Briraria.Platform.Storage;
using LinqKit;
using Briraria.Platform.Storage.Ordering;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Predicates;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.GraphQL.Services.Interfaces;


// ReSharper disable once CheckNamespace
namespace System.Linq;

/// <summary>
/// Declared in the System.Linq namespace so these overloads are picked up wherever System.Linq is
/// imported, next to the standard Queryable methods.
/// </summary>
public static class LinqExtensions
{
    /// <summary>
    ///     It checks if the <see cref="IQueryable{T}" /> instance is sorted by calling the OrderBy or OrderByDescending
    ///     extensions.
    ///     Note this relies on the expression being an instance of <see cref="IOrderedQueryable{T}" />. If you only call one
    ///     of the extensions, but then finish with an operation which doesn't return an
    ///     <see cref="IOrderedQueryable{T}" /> (such as Select, or Where), this will not operate as expected.
    ///     To be more robust, we can examine the expression that backs the <see cref="IQueryable" /> to determine if
    ///     Queryable.OrderBy or Queryable.OrderByDescending is the last method called.
    ///     Source https://stackoverflow.com/questions/5464487/can-linq-iorderedenumerableextensions-isordered-be-spoofed
    /// </summary>
    public static bool IsOrdered<T>(this IQueryable<T> iQueryable)
    {
        if (iQueryable == null)
            throw new ArgumentNullException("iQueryable");

        return typeof(IOrderedQueryable<T>) == iQueryable.Expression.Type;
    }

    public static IQueryable<TEntity> OrderBy<TEntity>(this IQueryable<TEntity> source,
        IEnumerable<PropertyInfo> pathParts, SortDirection direction)
    {
        // Builds x => x.P1.P2... from the path, e.g. parts [Customer, Name] give x =>
        // x.Customer.Name.
        var parameterExpression = Expression.Parameter(typeof(TEntity), "x");
        Expression memberExpression = parameterExpression;
        foreach (var propertyInfo in pathParts)
        {
            // Each step reads the next property from the previous result, so the parts must be in
            // navigation order starting from TEntity.
            memberExpression = memberExpression.Property(propertyInfo);
        }

        var lambdaExpression = Expression.Lambda(memberExpression, parameterExpression);

        // The visitor rewrites the existing tree instead of appending a call, and the new tree
        // goes back through the source provider so the query stays on the same backend.
        var newExpr = new OrderByVisitor<TEntity>(lambdaExpression, direction).SetOrderBy(source.Expression);

        return source.Provider.CreateQuery<TEntity>(newExpr);
    }

    internal static IQueryable<TEntity> OrderBy<TEntity>(this IQueryable<TEntity> source, OrderItem orderItem,
        SortDirection direction, IServiceProvider serviceProvider)
    {
        // BuiltPathParts may mix plain properties and linked parts; every linked part yields one
        // join key pair, and the lambda reads the final property on the last linked type.
        var orderLinkExpressions = GetOrderExpression<TEntity>(orderItem, serviceProvider);
        var lambdaExpression = orderLinkExpressions.lambdaExpr;
        var joinExpressions = orderLinkExpressions.joinExpressions;

        Expression newExpr;
        // Without links a plain ordering is enough; otherwise every linked queryable is
        // left-joined before ordering by the lambda over the last joined type.
        if (joinExpressions.Count == 0)
            newExpr = new OrderByVisitor<TEntity>(lambdaExpression, direction).SetOrderBy(source.Expression);
        else
            newExpr = new LeftJoinAndOrderByVisitor<TEntity>(joinExpressions, lambdaExpression, direction)
                .AddJoinAndOrderBy(source.Expression);

        return source.Provider.CreateQuery<TEntity>(newExpr);
    }

    private static (LambdaExpression lambdaExpr, List<(LambdaExpression innerKeySelector, LambdaExpression
        outerKeySelector)>
        joinExpressions) GetOrderExpression<TEntity>(OrderItem orderItem,
            IServiceProvider serviceProvider)
    {
        // Trace for parts [A, link L, B]: the key pair is (x => x.A, L's selector), then a new
        // parameter of L.RelationType starts, and the returned lambda is x => x.B over that type.
        var parameterExpression = Expression.Parameter(typeof(TEntity), "x");
        Expression memberExpression = parameterExpression;
        var joinExpressions =
            new List<(LambdaExpression innerKeySelector, LambdaExpression outerKeySelector)>();

        foreach (var pathPart in orderItem.BuiltPathParts)
        {
            if (pathPart is PropertyInfo propertyInfo)
            {
                memberExpression = memberExpression.Property(propertyInfo);
            }
            else if (pathPart is OrderLinkedInfo orderLinkedInfo)
            {
                // The outer key selector is produced per call from the service provider, so each
                // link can resolve its own queryable.
                var outerKeySelector = orderLinkedInfo.GetLambdaExpressionForLinkedQueryable.Invoke(serviceProvider);
                var innerKeySelector = Expression.Lambda(memberExpression, parameterExpression);

                joinExpressions.Add((innerKeySelector, outerKeySelector));
                // Restarting from a fresh parameter makes the properties after a link read from
                // the linked record, not from the entity.
                parameterExpression = Expression.Parameter(orderLinkedInfo.RelationType, "x");
                memberExpression = parameterExpression;
            }
        }

        var lambda = Expression.Lambda(memberExpression, parameterExpression);

        return (lambda, joinExpressions);
    }

    public static IQueryable<TEntity>
        OrderBy<TEntity>(this IQueryable<TEntity> source, IEnumerable<IOrderItem<TEntity>> orderItems,
            ProviderArgs providerArgs)
    {
        // With no items the source is returned untouched and no container is built.
        if (!orderItems.Any<IOrderItem<TEntity>>())
            return source;
        // Cast throws InvalidCastException during enumeration if an item is not an OrderItem.
        IEnumerable<OrderItem> orderItemsCasted = orderItems.Cast<OrderItem>();
        // The container is keyed on the first item's runtime type; false means the ordering
        // directions are kept as given.
        var container = new OrderItemsContainer(orderItemsCasted.First().GetType(), providerArgs.ServiceProvider,
            orderItemsCasted);

        return container.AddOrderBy(source, false);
    }

    public static IQueryable<TEntity> OrderBy<TEntity>(this IQueryable<TEntity> source, IOrderItem<TEntity>? orderItem,
        ProviderArgs providerArgs)
    {
        if (orderItem == null)
            return source;
        // A single item goes through the collection overload, so both paths share the same
        // container logic.
        IOrderItem<TEntity>[]orderItems = { orderItem };
        return source.OrderBy(orderItems, providerArgs);
    }

    public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source,
        IQueryFilter<TEntity>? filter, ProviderArgs providerArgs)
    {
        // A null filter leaves the source as is; otherwise the filter must be a QueryFilter or the
        // cast throws.
        return filter == null ? source : source.Where((QueryFilter)filter, providerArgs);
    }

    public static IQueryable<TOwner> LeftJoinAndOrderBy<TOwner>(this IQueryable<TOwner> source,
        LambdaExpression expression, LambdaExpression order, SortDirection sortDirection)
    {
        var visitor = new LeftJoinAndOrderByVisitor<TOwner>(expression, order, sortDirection);
        var newExpr = visitor.AddJoinAndOrderBy(source.Expression);

        return source.Provider.CreateQuery<TOwner>(
            newExpr);
    }

    public static IQueryable<TOwner> LeftJoinAndOrderBy<TOwner>(this IQueryable<TOwner> source,
        List<(LambdaExpression innerKeySelector, LambdaExpression outerKeySelector)> expression,
        LambdaExpression order, SortDirection sortDirection)
    {
        // Same as the single-join overload, but takes one (inner, outer) key pair per joined
        // queryable.
        var visitor = new LeftJoinAndOrderByVisitor<TOwner>(expression, order, sortDirection);
        var newExpr = visitor.AddJoinAndOrderBy(source.Expression);

        return source.Provider.CreateQuery<TOwner>(
            newExpr);
    }

    public static IQueryable<TOwner> JoinAndOrderBy<TOwner>(this IQueryable<TOwner> source,
        LambdaExpression expression, LambdaExpression order, SortDirection sortDirection)
    {
        // Mirrors LeftJoinAndOrderBy but rewrites with JoinAndOrderByVisitor.
        var visitor = new JoinAndOrderByVisitor<TOwner>(expression, order, sortDirection);
        var newExpr = visitor.AddJoinAndOrderBy(source.Expression);

        return source.Provider.CreateQuery<TOwner>(newExpr);
    }

    public static IQueryable<JoinResult<TOwner, TCollection>> ModifySelectManyWithJoinResult<TOwner, TCollection>(
        this IQueryable<TCollection> source)
    {
        // The visitor rewrites the SelectMany so each element becomes a JoinResult pairing the
        // owner with the collection item.
        Expression expression = new SelectManyForJoinVisitor<TOwner, TCollection>().Visit(source.Expression);

        return source.Provider.CreateQuery<JoinResult<TOwner, TCollection>>(expression);
    }

    public static IQueryable<JoinResult<TKeyRecord, TCollection>> ModifySelectManyWithJoinResult<TKeyRecord, TOwner,
        TCollection>(
        this IQueryable<TCollection> source)
    {
        // Joins first against JoinResult<TKeyRecord, TOwner>, then drops the owner so only the key
        // record stays on Left.
        return source
            .ModifySelectManyWithJoinResult<JoinResult<TKeyRecord, TOwner>, TCollection>()
            .Select(result => new JoinResult<TKeyRecord, TCollection>
            {
                Left = result.Left.Left,
                Right = result.Right
            });
    }

    public static IQueryable<JoinResult<TSource, TKeyRecord>> ModifySelectManyWithJoinResult<TSource, TKeyRecord>(
        this IQueryable<TSource> source) where TKeyRecord : IKeyRecord
    {
        Expression expression = new SelectManyRightRecordTypeVisitor<TSource, TKeyRecord>().Visit(source.Expression);

        return source.Provider.CreateQuery<JoinResult<TSource, TKeyRecord>>(expression);
    }

    /// <summary>
    /// ToDictionary throws ArgumentException if two results carry the same key record.
    /// </summary>
    public static async Task<Dictionary<TKeyRecord, TCollection>> ToOwnerDictionaryAsync<TKeyRecord, TOwner, TCollection>(
        this IQueryable<TCollection> source, IServiceProvider serviceProvider,
        QueryContext<TCollection> queryContext) =>
        (await source.ToListAsync<TCollection, JoinResult<TKeyRecord, TCollection>>(
            ModifySelectManyWithJoinResult<TKeyRecord, TOwner, TCollection>, serviceProvider, queryContext))
        .ToDictionary(r => r.Left, r => r.Right);

    public static async Task<List<TEntity>> ToListWithOrderByAndPagedPaginationAsync<TEntity>(
        this IQueryable<TEntity> source, IEnumerable<IOrderItem<TEntity>>? orderItems, int? after, int? first,
        int? before, int? last, IServiceProvider serviceProvider, QueryContext<TEntity> queryContext = null)
    {
        // first, last and before must be at least 0, while after may be -1, which gives offset 0
        // and so starts at the first row.
        if (first is < 0)
        {
            throw new ClientCodeException(Briraria.Platform.GraphQL.Services.Properties.Resources.ParameterCantBeLessThanZero.F(nameof(first)));
        }
        if (last is < 0)
        {
            throw new ClientCodeException(Briraria.Platform.GraphQL.Services.Properties.Resources.ParameterCantBeLessThanZero.F(nameof(last)));
        }
        if (after is < -1)
        {
            throw new ClientCodeException(Briraria.Platform.GraphQL.Services.Properties.Resources.ParameterCantBeLessThanValue.F(nameof(after), -1));
        }
        if (before is < 0)
        {
            throw new ClientCodeException(Briraria.Platform.GraphQL.Services.Properties.Resources.ParameterCantBeLessThanZero.F(nameof(before)));
        }
        // E.g. after = 4, first = 3 gives invert false, offset 5 and page size 3, so rows 5 to 7
        // are read.
        var (invert, offset, pageSize) = CalcInvertOffsetPageSize(after, first, before, last);
        
        var items = source;

        if (orderItems != null)
        {
            // Materialised once so Any and First do not enumerate the caller's sequence twice.
            var orderItemsParsed = orderItems.Cast<OrderItem>().ToArray();
            if (orderItemsParsed.Any())
            {
                var container = new OrderItemsContainer(orderItemsParsed.First()
                    .GetType(), serviceProvider, orderItemsParsed);
                // With invert set, every direction is reversed, so a last-N request reads the tail
                // first.
                items = container.AddOrderBy(source, invert);
            }
        }

        // Without order items nothing is inverted, so the last page starts where the count leaves
        // pageSize rows, and the rows keep their order.
        if (invert && ReferenceEquals(items, source))
        {
            invert = false;
            // E.g. 25 rows and page size 10 give offset 15; with 3 rows, Max keeps the offset at
            // 0.
            offset = Math.Max(await source.CountAsync(serviceProvider, queryContext ?? new QueryContext<TEntity>()) - pageSize, 0);
        }

        // Skip is only added when an offset was computed; a last-only request with ordering has
        // none.
        if (offset != null)
            items = items.Skip(offset.Value);

        // Take is always applied, so a request without first or last returns at most 10 rows.
        items = items.Take(pageSize);
        var list = await items.ToListAsync(serviceProvider, queryContext ?? new QueryContext<TEntity>());
        // Inverted reads come back backwards: for last 3 of ids 1 to 10 the query returns 10, 9, 8
        // and the reverse yields 8, 9, 10.
        if (invert)
            list.Reverse();

        return list;
    }

    internal static async Task<int?> GetRowNumberByPKAsync<TEntity>(this IQueryable<TEntity> queryableItems,
        IServiceProvider serviceProvider, BaseResolveConnectionContext connectionContext, OrderItemsContainer orderItemsContainer, bool invertSorting = false)
    {
        // Without key values there is nothing to match, so the call fails with the key name as the
        // message.
        if (connectionContext.Pk.Count == 0)
            throw new ArgumentException(nameof(connectionContext.Pk));

        // The record's generic arguments depend on the key columns, so GetRowNumberAsync is closed
        // over them by reflection and its returned task is awaited.
        var recordType = GetRecordType(GetRequiredKeyRecordsTypes(orderItemsContainer));
        return await (Task<int?>)typeof(LinqExtensions).GetMethod(nameof(GetRowNumberAsync), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(typeof(TEntity), recordType).Invoke(null,
                new object?[] { queryableItems, serviceProvider, orderItemsContainer, connectionContext, invertSorting })!;
    }

    private static async Task<int?> GetRowNumberAsync<TEntity, TKeyRecord>(this IQueryable<TEntity> queryableItems,
        IServiceProvider serviceProvider, OrderItemsContainer orderItemContainer,
        BaseResolveConnectionContext connectionContext, bool invertSorting) where TKeyRecord : class, IKeyRecord
    {
        var (selectCounterExpression, whereCounterExpression) =
            GetExpressions<TEntity, TKeyRecord>(orderItemContainer, connectionContext.Pk, invertSorting);

        // Wrapping the projection as a subquery numbers rows over the whole ordered set before the
        // key filter runs; filtering first would number only the matched rows.
        var items = await queryableItems
            .ToListAsync(
                x => x.Select(selectCounterExpression)
                    .AsSubQuery()
                    .Where(whereCounterExpression),
                serviceProvider, new QueryContext<TEntity>(connectionContext.BaseContext));
            
        // No row with these key values yields null instead of a position.
        if (items.Count == 0)
            return null;
            
        const int resultIndex = 0;
        // The row number sits in the last slot, e.g. KeyRecord<int, Guid, int> has three
        // arguments, so index 2 is read.
        return (int)items[resultIndex].GetValue(typeof(TKeyRecord).GetGenericArguments().Length - 1);
    }

    private static
        (Expression<Func<TEntity, TKeyRecordType>> selectCounterExpression, Expression<Func<TKeyRecordType, bool>
            >
            whereCounterExpression) GetExpressions<TEntity, TKeyRecordType>(OrderItemsContainer orderItemsContainer,
                Dictionary<string, object?> pkValuePairs, bool invertSorting)
    {
        var entityParameter = Expression.Parameter(typeof(TEntity), "x");
        var keyRecordParameter = Expression.Parameter(typeof(TKeyRecordType), "x");
        var newKeyRecord = Expression.New(typeof(TKeyRecordType));

        var convertedValuePairs = new Dictionary<string, object?>();

        foreach (var pk in pkValuePairs.Keys)
        {
            // Keys match case-insensitively, so "id" finds an item built as "Id"; a key with no
            // match throws.
            var orderItem = orderItemsContainer.OrderPKItems.ToList().Find(x => x.BuiltPath.ToUpper() == pk.ToUpper());
            if (orderItem == null)
                throw new ArgumentException("Invalid key " + pk);

            // Values are stored under the container's spelling, so the exact ContainsKey check
            // below finds them.
            convertedValuePairs.Add(pk != orderItem.BuiltPath ? orderItem.BuiltPath : pk, pkValuePairs[pk]);
        }

        var bindings = new List<MemberBinding>();
        Expression? exprAnd = null;

        // Key columns fill Item1..ItemN in the order of OrderPKItems; afterwards counter is N+1,
        // the slot for the row number.
        var counter = 1;
        foreach (var orderItem in orderItemsContainer.OrderPKItems)
        {
            var property = $"Item{counter++}";

            MemberExpression member = Expression.PropertyOrField(entityParameter, orderItem.BuiltPath);

            // Nullable keys are read through Value because GetRequiredKeyRecordsTypes strips
            // Nullable from the record's slot types.
            if (member.Type.IsNullable())
                member = Expression.Property(member, "Value");

            bindings.Add(Expression.Bind(newKeyRecord.Type.GetProperty(property)!, member));

            if (convertedValuePairs.ContainsKey(orderItem.BuiltPath))
            {
                var keyRecordMemberExpr = Expression.Property(keyRecordParameter, property);
                var value = convertedValuePairs[orderItem.BuiltPath]!;
                // The constant is converted to the slot type so the equality is well typed, e.g. a
                // boxed long compared with an int slot.
                var keyRecordConvertedValue = Expression.Convert(Expression.Constant(value), keyRecordMemberExpr.Type);
                var equalExpr = Expression.Equal(keyRecordMemberExpr, keyRecordConvertedValue);

                // All given keys must match; each new equality is combined with the previous ones.
                exprAnd = exprAnd == null ? equalExpr : Expression.And(exprAnd, equalExpr);
            }
        }

        // RowNumber takes EF.Functions and the window ordering; its result is converted to int for
        // the last record slot.
        var callRowNumber = Expression.Convert(Expression.Call(
            typeof(Thinktecture.RelationalDbFunctionsExtensions).GetMethod(nameof(Thinktecture.RelationalDbFunctionsExtensions.RowNumber),
                new[] { typeof(DbFunctions), typeof(WindowFunctionOrderByClause) })!,
            Expression.Constant(EF.Functions),
            GetOrderExpression(entityParameter, orderItemsContainer, invertSorting)), typeof(int));

        bindings.Add(Expression.Bind(newKeyRecord.Type.GetProperty($"Item{counter}")!, callRowNumber));

        return (
            Expression.Lambda<Func<TEntity, TKeyRecordType>>(Expression.MemberInit(newKeyRecord, bindings),
                new List<ParameterExpression> { entityParameter }),
            Expression.Lambda<Func<TKeyRecordType, bool>>(exprAnd, keyRecordParameter));
    }

    private static Type[] GetRequiredKeyRecordsTypes(OrderItemsContainer orderItemsContainer)
    {
        var propertyTypes = new List<Type>();

        foreach (var item in orderItemsContainer.OrderPKItems)
        {
            // The slot type is taken from the last property in the path, so linked parts do not
            // affect it.
            var propType = item.BuiltPathParts.OfType<PropertyInfo>().Last().PropertyType;
            
            if (propType.IsNullable())
                propType = propType.GenericTypeArguments[0];
            
            propertyTypes.Add(propType);
        }

        // The trailing int is the slot for the row number, so the array has one entry more than
        // the key count.
        propertyTypes.Add(typeof(int));

        return propertyTypes.ToArray();
    }

    /// <summary>
    /// Lengths run from 1 to 5, so at most four key columns fit next to the row number; more throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static Type GetRecordType(Type[] keyPropertyTypes) =>
        (keyPropertyTypes.Length switch
        {
            1 => typeof(KeyRecord<>),
            2 => typeof(KeyRecord<,>),
            3 => typeof(KeyRecord<,,>),
            4 => typeof(KeyRecord<,,,>),
            5 => typeof(KeyRecord<,,,,>),
            _ => throw new ArgumentOutOfRangeException()
        }).MakeGenericType(keyPropertyTypes);

    private static MethodCallExpression? GetOrderExpression(ParameterExpression paramExpr,
        OrderItemsContainer orderItemsContainer, bool invertSorting)
    {
        // With no high-level items there is no window ordering and null is returned.
        if (orderItemsContainer.HighLevelItems.Count == 0)
            return null;
        // Thinktecture.RelationalDbFunctionsExtensions - locate the 'OrderBy' and 'ThenBy' methods.
        MethodInfo? thenByMethod = null;
        MethodInfo? thenByDescendingMethod = null;
        MethodCallExpression? result = null;

        foreach (var orderItem in orderItemsContainer.HighLevelItems)
        {
            var direction = orderItem.Direction;

            // Inverting every term numbers the rows from the other end, matching a query read
            // backwards.
            if (invertSorting)
                direction = direction.Invert();

            // Each term is read as the container reads it for the paged ordering and the cursor: a
            // linked path part through the link's query, the full-text score through its key records.
            var memberExpression = orderItemsContainer.GetMember(paramExpr, orderItem);

            if (result == null)
            {
                // The first term starts the clause, and later terms chain onto it, e.g. [Name Asc,
                // Id Desc] gives OrderBy(Name).ThenByDescending(Id).
                result = Expression.Call(
                    typeof(Thinktecture.RelationalDbFunctionsExtensions)
                        .GetMethod(direction == SortDirection.Asc ? "OrderBy" : "OrderByDescending")!
                        .MakeGenericMethod(memberExpression.Type),
                    Expression.Constant(EF.Functions), memberExpression);
                continue;
            }


            if (direction == SortDirection.Asc)
            {
                // The ThenBy method infos are looked up once, on first use, and reused for later
                // terms.
                thenByMethod ??= typeof(Thinktecture.RelationalDbFunctionsExtensions).GetMethod("ThenBy");
                result = Expression.Call(thenByMethod!.MakeGenericMethod(memberExpression.Type), result,
                    memberExpression);
                continue;
            }

            thenByDescendingMethod ??= typeof(Thinktecture.RelationalDbFunctionsExtensions).GetMethod("ThenByDescending");
            result = Expression.Call(thenByDescendingMethod!.MakeGenericMethod(memberExpression.Type), result,
                memberExpression);
        }

        return result;
    }

    private static (bool invert, int? offset, int pageSize) CalcInvertOffsetPageSize(int? afterRowIndex,
        int? first,
        int? beforeRowIndex, int? last)
    {
        var invert = false;
        // The page size defaults to 10 when first is not given.
        var pageSize = first ?? 10;

        int? offset = null;

        // after wins over before; e.g. after = 4 gives offset 5 and ignores before and last.
        if (afterRowIndex.HasValue)
            offset = afterRowIndex + 1;
        else if (beforeRowIndex.HasValue)
        {
            pageSize = last ?? 10;
            // E.g. before = 5 and last = 10 give offset -5, so the page shrinks to 5 rows and no
            // skip is applied, reading rows 0 to 4.
            offset = beforeRowIndex - pageSize;
            if (offset < 0)
            {
                pageSize += offset.Value;
                offset = null;
            }
        }
        else if (last.HasValue)
        {
            // With only last given, the page is read from the end of the reversed ordering and
            // flipped back by the caller.
            pageSize = last.Value;
            invert = true;
        }

        return (invert, offset, pageSize);
    }
}
