using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;
using GraphQL;

namespace Briraria.Platform.GraphQL.Services.Extensions;

/// <summary>
/// Расширения для <see cref="IMiddlewareContext"/>.
/// </summary>
public static class MiddlewareContextExtensions
{
    /// <summary>
    /// These keys share the UserData dictionary with other code, so the prefix keeps them from
    /// clashing with other entries.
    /// </summary>
    private const string MutationNodeKey = "Briraria.Platform:MutationNode";
    private const string NotExistedEntitiesNodeKey = "Briraria.Platform:NotExistedEntities";
    private const string ResolveFieldContextNodeKey = "Briraria.Platform:ResolveFieldContext";
    private const string LoadForMutationKey = "Briraria.Platform:LoadForMutation";
    private const string ExpectedCountKey = "Briraria.Platform:ExpectedCountKey";
    /// <summary>
    /// This name is also the key of the response output extension, so clients read notifications
    /// from it.
    /// </summary>
    private const string Notifications = "Notifications";

    /// <summary>
    /// Получить информацию о мутациях.
    /// </summary>
    /// <param name="context">Базовый контекст.</param>
    /// <returns>Корневой объект мутаций.</returns>
    [Obsolete("Функционал заменен методом IsModified(string propertyName) для сущности")]
    public static IMutationNode GetMutationNode(this IMiddlewareContext context)
    {
        return context.UserData.GetValueOrDefault<string, IMutationNode>(MutationNodeKey);
    }

    [Obsolete("Функционал заменен методом IsModified(string propertyName) для сущности")]
    internal static void SetMutationNode(this IMiddlewareContext context, IMutationNode value)
    {
        context.UserData[MutationNodeKey] = value;
    }

    /// <summary>
    ///  Получить информацию о несуществующих в БД сущностях.
    /// </summary>
    /// <param name="context">Базовый контекст.</param>
    /// <returns>Список объектов мутаций.</returns>
    public static IReadOnlyList<ActionMutationNode> GetNotExistedEntities(this IMiddlewareContext context)
    {
        // Never returns null: a missing entry gives an empty array.
        return context.UserData.GetValueOrDefault<string, IReadOnlyList<ActionMutationNode>>(NotExistedEntitiesNodeKey) ?? Array.Empty<ActionMutationNode>();
    }

    internal static void AddNotExistedEntities(this IMiddlewareContext context, ActionMutationNode notExistedEntity)
    {
        // The list is created on first use; later calls append to it. If another value is stored
        // under this key, the cast gives null and Add throws.
        if (!context.UserData.ContainsKey(NotExistedEntitiesNodeKey))
        {
            context.UserData.Add(NotExistedEntitiesNodeKey, new List<ActionMutationNode>());
        }

        (context.UserData[NotExistedEntitiesNodeKey] as List<ActionMutationNode>).Add(notExistedEntity);
    }

    /// <summary>
    /// Проверить наличие свойства.
    /// </summary>
    /// <param name="context">Базовый контекст.</param>
    /// <param name="baseObject">Вспомогательный объект для получения информации о мутации.</param>
    /// <param name="interfacePropertyInfo">Описание свойства.</param>
    /// <returns>Признак наличия свойства.</returns>
    [Obsolete("Рекомендуется использовать метод IsModified(string propertyName) для сущности")]
    public static async Task<bool> IsPropertyExistsInMutation(this IMiddlewareContext context, object baseObject, System.Reflection.PropertyInfo interfacePropertyInfo)
    {
        var rootMutationNode = context.GetMutationNode();
        if (rootMutationNode == null)
        {
            return false;
        }

        PropertySearchVisitor visitor = new(interfacePropertyInfo, baseObject);
        await rootMutationNode.Process(visitor, context);

        return visitor.IsPropertyFound;
    }

    /// <summary>
    /// Проверить наличие свойства.
    /// </summary>
    /// <typeparam name="TEntity">Тип сущности.</typeparam>
    /// <typeparam name="TProperty">Тип свойства.</typeparam>
    /// <param name="context">Базовый контекст.</param>
    /// <param name="baseObject">Вспомогательный объект для получения информации о мутации.</param>
    /// <param name="expression">Выражение для получения <see cref="System.Reflection.PropertyInfo"/>.</param>
    /// <returns>Признак наличия свойства.</returns>
    [Obsolete("Рекомендуется использовать метод IsModified(string propertyName) для сущности")]
    public static async Task<bool> IsPropertyExistsInMutation<TEntity, TProperty>(
        this IMiddlewareContext context,
        TEntity baseObject,
        System.Linq.Expressions.Expression<Func<TEntity, TProperty>> expression)
    {
        // Only a direct property access such as x => x.Name is accepted; any other expression ends
        // in a null or a failed cast.
        var interfacePropInfo = (expression.Body as System.Linq.Expressions.MemberExpression).Member;

        return await IsPropertyExistsInMutation(context, baseObject, (System.Reflection.PropertyInfo)interfacePropInfo);
    }

    /// <summary>
    /// Получает единственный аргумент параметра к Hql запросу.
    /// </summary>
    /// <typeparam name="TEntity">Тип сущности.</typeparam>
    /// <param name="middlewareContext">Контекст мидлвейра построения запроса.</param>
    /// <param name="fieldKey">Ключ полученный при последней обработке запроса.</param>
    /// <returns>Объект полученный через аргумент ресолвера.</returns>
    public static TEntity GetHqlQueryArgument<TEntity>(this IMiddlewareContext middlewareContext, string fieldKey)
    {
        // The key is "HqlQueryArgument." plus the field key, so fieldKey must match the one used
        // when the argument was stored.
        return middlewareContext.UserData.GetValueOrDefault<string, TEntity>("HqlQueryArgument." + fieldKey);
    }

    /// <summary>
    /// Получить аргументы, переданные корневому аргументу.
    /// </summary>
    /// <param name="context">Контекст.</param>
    /// <returns>Список переданных корневому аргументу.</returns>
    public static IReadOnlyDictionary<string, object> GetRootArguments(
        this IMiddlewareContext context)
    {
        // Returns null when no resolve context was stored, which is not the same as an empty
        // argument set.
        IResolveFieldContext resolveContext = context.GetResolveFieldContext();
        if (resolveContext == null)
        {
            return null;
        }

        IResolveFieldContext rootResolveContext = resolveContext.GetRoot();
        if (rootResolveContext == null)
        {
            return null;
        }

        var rootArguments = rootResolveContext.Arguments;
        // Only raw argument values are kept; the argument source information is dropped.
        return rootArguments?.ToDictionary(x => x.Key, x => x.Value.Value);
    }

    internal static void SetResolveFieldContext(this IMiddlewareContext context, IResolveFieldContext value)
    {
        context.UserData[ResolveFieldContextNodeKey] = value;
    }

    internal static IResolveFieldContext GetResolveFieldContext(this IMiddlewareContext context)
    {
        return context.UserData.GetValueOrDefault<string, IResolveFieldContext>(ResolveFieldContextNodeKey);
    }

    /// <summary>
    /// Задает флаг <see cref="LoadForMutationKey" />.
    /// </summary>
    /// <param name="context">Контекст мидлвейра.</param>
    /// <param name="value">Флаг, который необходимо выставить.</param>
    public static void SetLoadForMutation(this IMiddlewareContext context, bool value)
    {
        context.UserData[LoadForMutationKey] = value;
    }

    /// <summary>
    /// Получает флаг <see cref="LoadForMutationKey" />.
    /// </summary>
    /// <param name="context">Контекст мидлвейра.</param>
    /// <returns>Флаг <see cref="LoadForMutationKey" />.</returns>
    public static bool? GetLoadForMutation(this IMiddlewareContext context)
    {
        // Null means the flag was never set, which callers can tell apart from an explicit false.
        return context.UserData.GetValueOrDefault<string, bool?>(LoadForMutationKey);
    }

    /// <summary>
    /// Задает признак того что изменение должно возвращать обработанное количество записей.
    /// </summary>
    /// <param name="context">Контекст мидлвейра.</param>
    /// <param name="value">Ожидаемое количество обработанных записей.</param>
    public static void SetExpectedCount(this IMiddlewareContext context, int value)
    {
        context.UserData[ExpectedCountKey] = value;
    }

    /// <summary>
    /// Получает признак того что изменение должно возвращать обработанное количество записей.
    /// </summary>
    /// <param name="context">Контекст мидлвейра.</param>
    /// <returns>Ожидаемое количество обработанных записей записей.</returns>
    public static int? GetExpectedCount(this IMiddlewareContext context)
    {
        // Null means no expected count was set, so nothing is checked.
        return context.UserData.GetValueOrDefault<string, int?>(ExpectedCountKey);
    }

    /// <summary>
    /// Задает значение уведомления для запроса.
    /// </summary>
    /// <param name="context">Контекст мидлвейра.</param>
    /// <param name="ownerKey">Ключ владельца уведомления.</param>
    /// <param name="data">Уведомление.</param>
    public static void SetNotificationToQuery(this IMiddlewareContext context, string ownerKey, string data)
    {
        IResolveFieldContext resolveFieldContext = context.GetResolveFieldContext();
        // With no stored resolve context the notification is silently dropped.
        if (resolveFieldContext != null)
        {
            var value = resolveFieldContext.GetOutputExtension(Notifications);
            if (value == null)
            {
                resolveFieldContext.SetOutputExtension(
                    Notifications,
                    new Dictionary<string, string>
                {
                    { ownerKey, data },
                });
                return;
            }

            // Another value under the Notifications key is a conflict, and it is reported instead
            // of overwritten.
            if (value is not Dictionary<string, string> notifications)
            {
                throw new InvalidCastException($"OutputExtension by key \"{Notifications}\" not Dictionary<string, string>");
            }

            // The same owner key overwrites its earlier notification, so each owner keeps only its
            // last message.
            notifications[ownerKey] = data;
            resolveFieldContext.SetOutputExtension(Notifications, notifications);
        }
    }

    internal static void SetOuterMiddlewareContext(this IMiddlewareContext context, IMiddlewareContext parent)
    {
        context.UserData["Briraria.Platform:OuterMiddlewareContext"] = parent;
    }
}
