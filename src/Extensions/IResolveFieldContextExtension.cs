using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using GraphQL;
using GraphQL.Execution;
using GraphQL.Resolvers;
using GraphQL.Types;
using Microsoft.Extensions.Caching.Memory;

namespace Briraria.Platform.GraphQL.Services.Extensions;

/// <summary>
/// Расширения для <see cref="IResolveFieldContext"/>.
/// </summary>
public static class IResolveFieldContextExtension
{
    /// <summary>
    /// Получить базовый контекст <see cref="MiddlewareContextBase"/>.
    /// </summary>
    /// <param name="context">Контекст GraphQL.</param>
    /// <param name="cache">Кэш.</param>
    /// <param name="db">Контекст данных.</param>
    /// <returns>Базовый контекст <see cref="MiddlewareContextBase"/>.</returns>
    public static MiddlewareContextBase GetBaseContextData(
        this IResolveFieldContext context,
        IMemoryCache cache,
        IDbContext db = null)
    {
        // User and user data come from the execution user context, and the request cancellation
        // token is carried into the middleware context.
        ExecutionUserContextAccessor accessor = new(context);
        return new MiddlewareContextBase(accessor.User, accessor.UserData, db, cache, context.CancellationToken);
    }

    /// <summary>
    /// Проверяет что поле <paramref name="fieldName"/> указанно в запросе.
    /// </summary>
    /// <param name="resolveContext">Значение <see cref="IResolveFieldContext"/>.</param>
    /// <param name="fieldName">Название поля.</param>
    /// <returns>Результат проверки значения.</returns>
    public static bool HasField(this IResolveFieldContext resolveContext, string fieldName)
    {
        // SubFields is null for scalar fields, and that case is treated as "field not requested".
        return resolveContext.SubFields?.ContainsKey(fieldName) ?? false;
    }

    /// <summary>
    /// Проверяет что иерархия полей <paramref name="fieldNames"/> указанна в запросе в порядке очерёдности.
    /// </summary>
    /// <param name="resolveContext">Значение <see cref="IResolveFieldContext" />.</param>
    /// <param name="fieldNames">Массив с иерархий полей.</param>
    /// <returns>Результат проверки иерархии.</returns>
    public static bool HasFieldPath(this IResolveFieldContext resolveContext, params string[] fieldNames)
    {
        if (fieldNames == null || fieldNames.Length == 0)
        {
            return false;
        }

        if (resolveContext.SubFields == null)
        {
            return false;
        }

        // The first name is looked up among direct subfields; each further name must be an inner
        // field of the one found before it, in order.
        if (!resolveContext.SubFields.TryGetValue(fieldNames[0], out var result))
        {
            return false;
        }

        for (int i = 0; i < fieldNames.Length - 1; i++)
        {
            // Only the field node is replaced at each step; the tuple is a local copy, so the
            // SubFields dictionary is not changed.
            result.Item1 = result.Item1.GetInnerFields()?.FirstOrDefault(f => f.Name == fieldNames[i + 1]);

            if (result.Item1 == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Сохранить контекст, если он еще не был сохранен.
    /// При этом будет найден внешний контекст.
    /// </summary>
    /// <param name="resolveContext">Контекст резолвера.</param>
    /// <param name="baseContext">Базовый контекст.</param>
    internal static void SaveMiddlewareContextIfNeed(this IResolveFieldContext resolveContext, IMiddlewareContext baseContext)
    {
        // The key is built only from the string parts of the path, so list indexes are dropped and
        // every item of a list shares one key; the last save for that key wins.
        string path = string.Join(".", resolveContext.Path.OfType<string>());
        resolveContext.UserContext[path] = baseContext;

        // The search starts at the parent so the context just stored is not found as its own outer
        // context.
        IMiddlewareContext parent = resolveContext.Parent.FindOuterMiddlewareContextRecursive();
        if (parent != null)
        {
            baseContext.SetOuterMiddlewareContext(parent);
        }
    }

    /// <summary>
    /// Walks Parent links up to the top-level field context; null input returns null.
    /// </summary>
    internal static IResolveFieldContext GetRoot(this IResolveFieldContext resolveContext)
    {
        if (resolveContext == null || resolveContext.Parent == null)
        {
            return resolveContext;
        }

        return resolveContext.Parent.GetRoot();
    }

    private static IMiddlewareContext FindOuterMiddlewareContextRecursive(this IResolveFieldContext resolveContext)
    {
        if (resolveContext == null)
        {
            return null;
        }

        // Must build the key exactly as SaveMiddlewareContextIfNeed does, or saved contexts will
        // never be found.
        string path = string.Join(".", resolveContext.Path.OfType<string>());
        if (resolveContext.UserContext.ContainsKey(path))
        {
            return (IMiddlewareContext)resolveContext.UserContext[path];
        }

        return FindOuterMiddlewareContextRecursive(resolveContext.Parent);
    }

    /// <summary>
    /// The hashes of the field's arguments as written in the request document; of a variable, its value.
    /// </summary>
    public static string GetArgumentsHash(this IResolveFieldContext resolveContext) =>
        string.Join(",", resolveContext.FieldAst.Arguments?.Items.Select(resolveContext.GetArgumentHash) ?? []);

    private static int GetArgumentHash(this IResolveFieldContext resolveContext, GraphQLParser.AST.GraphQLArgument graphQlArgument)
    {
        // A variable's text is the same in every request of one document, so it hashes by its value.
        if (graphQlArgument.Value is GraphQLParser.AST.GraphQLVariable)
            return resolveContext.GetArgument<object>(graphQlArgument.Name.StringValue)?.GetHashCode() ?? 0;

        var source = resolveContext.Document.Source;

        // Hashes the argument's source text from the request document, so arguments written the
        // same way give the same hash whatever their position. The comparison is ordinal: values
        // that differ only in characters the culture ignores stay apart.
        return string.GetHashCode(source.Span.Slice(graphQlArgument.Location.Start, graphQlArgument.Location.End - graphQlArgument.Location.Start), StringComparison.Ordinal);
    }
}
