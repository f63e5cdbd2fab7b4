/*
 * Registers storage middlewares and data-loader configuration for tests. Each method builds its
 * configuration from the given JSON settings file plus an optional appsettings.Development.json.
 * AddTestMiddlewares scans the given assembly for interfaces in the listed namespaces. Each
 * interface not named IDataContext gets a QueryContext<> middleware under the query key. The first
 * one named IDataContext gets a MutationContext middleware under the mutation key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Briraria.Platform.Storage.Middleware;

using Briraria.Platform.GraphQL.Services.DataLoaders;

namespace Briraria.Platform.GraphQL.Services.TestsSupport;

public static class ServicesCollectionExtensions
{
    /// <summary>
    /// Регистрация всех необходимых middleware
    /// </summary>
    /// <param name="modelNamespaces">Пространства имен с таблицами. Пример: modelNamespaces = new[] { typeof(IEntryDataContext).Namespace },</param>
    public static void AddTestMiddlewares(
        this IServiceCollection services, 
        IEnumerable<string> modelNamespaces,
        Assembly entityInterfacesAssembly,
        string appSettingsFile = "appsettings.json",
        string queryKey = "Query",
        string mutationKey = "Mutation")
    {
        // конфигурация
        var configuration = new ConfigurationBuilder()
             .AddJsonFile(appSettingsFile)
             .AddJsonFile("appsettings.Development.json", optional: true)
             .Build();

        // QueryContext
        var queryInterfaces = entityInterfacesAssembly.GetTypes().Where(t => 
            t.IsInterface && 
            modelNamespaces.Contains(t.Namespace) && 
            t.Name != "IDataContext").ToList();

        // There is one registration per matching interface, so three interfaces give three
        // QueryContext<> registrations that all read the same configuration key.
        foreach(Type queryInterface in queryInterfaces)
            services.AddMiddleware(configuration, queryKey, typeof(QueryContext<>), new[] { queryInterface });

        // MutationContext
        var mutationInterface = entityInterfacesAssembly.GetTypes().Where(t => 
            t.IsInterface && 
            modelNamespaces.Contains(t.Namespace) && 
            t.Name == "IDataContext").FirstOrDefault();

        // This call runs even when no IDataContext interface matched; mutationInterface is then
        // null and is passed on as the single type argument.
        services.AddMiddleware(configuration, mutationKey, typeof(MutationContext), new[] { mutationInterface });
    }

    [Obsolete("Используйте регистрацию явно с помощью кода: services.AddDataLoadersConfiguration(configuration, \"DataLoaders\").")]
    public static void AddTestDataLoadersConfiguration(
        this IServiceCollection services, string appSettingsFile = "appsettings.json")
    {
        // Settings in the Development file override matching keys from the first file, because
        // later sources win in Microsoft configuration.
        var configuration = new ConfigurationBuilder()
        .AddJsonFile(appSettingsFile)
        .AddJsonFile("appsettings.Development.json", optional: true)
        .Build();

        services.AddDataLoadersConfiguration(configuration, "DataLoaders");
    }
}
