using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.Storage.Middleware;
using GraphQL;
using System.Collections.Generic;


namespace Briraria.Platform.GraphQL.Services.Extensions;

/// <summary>
/// Copies per-request argument values into the shared user data, keyed by each argument's
/// UserDataKey.
/// </summary>
public static class CustomArgumentsExtensions
{
    /// <summary>
    /// Добавляет полученные из GraphQL-запроса значения произвольных аргументов в userData
    /// </summary>
    public static void AddCustomArgumentsValues(this ResolverArgs args, List<CustomArgumentInfo> argumentsInfo)
    {
        // A null list leaves both the user data and the custom-arguments flag untouched.
        if (argumentsInfo is null)
            return;

        var context = args.ResolveContext;
        var userData = args.BaseContext.UserData;
        bool setHasCustomArguments = false;

        foreach (var argumentInfo in argumentsInfo)
        {
            // When the request omits the argument, DefaultValue is used. A null default makes the
            // key count as absent.
            var value = context.GetArgument(argumentInfo.ArgumentType, argumentInfo.Name, argumentInfo.DefaultValue);

            // Добавляем только непустые аргументы
            if (value is not null)
                userData[argumentInfo.UserDataKey] = value;

            // если аргумента нет, чистим его из userData (иначе можно будет вычитать неправильное значение из предыдущего запроса)
            else if (userData.ContainsKey(argumentInfo.UserDataKey))
                userData.Remove(argumentInfo.UserDataKey);

            // The flag is only ever set to true here. A request with no non-null values never
            // resets an earlier true.
            if (value is not null)
                setHasCustomArguments = true;
        }
        if (setHasCustomArguments)
            args.BaseContext.SetHasCustomArguments(true);
    }
}
