/*
 * Builds GraphQL field resolvers for an entity's add, update and delete mutations. Each Create
 * method uses reflection once, when the resolver is built, to find the mutation argument type and
 * the data context type in the given assembly, and captures both in a closure. On every field
 * resolution, GetMutationArgs resolves the data context and a matching mutation manager from the
 * request's service provider. It also reads the typed mutation argument and attaches custom
 * argument values. The Resolve method then passes the input and base context to the manager and
 * returns its payload.
 */
using System.Reflection;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.Storage;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Types;
using GraphQL.Utilities;
using Microsoft.Extensions.DependencyInjection;
using static Briraria.Platform.GraphQL.Services.Common.GqlFieldNames;

namespace Briraria.Platform.GraphQL.Services;

public class MutationResolvers
{
    private static (Type argumentType, Type dataContextType) GetArgumentAndDataContextTypes(Assembly resolversAssembly,
        EntityAdapter entity, string argumentTypeName)
    {
        // Type.GetType returns null when the name is not found, and the null-forgiving operator
        // does not check this, so a missing argument type is not caught here.
        var argumentType = resolversAssembly.GetType($"{entity.Namespace}.{argumentTypeName}")!;
        var queryType = resolversAssembly.GetType($"{entity.Namespace}._Query")!;
        var dataContextVariableName = entity.DataContextInterface.DefaultFieldName;
        // The data context type is the declared type of the _Query class's field named after the
        // entity's default data context field name. That field must be a non-public instance
        // field, or GetField returns null and reading FieldType throws.
        var dataContextType = queryType.GetField(dataContextVariableName, BindingFlags.Instance | BindingFlags.NonPublic)!.FieldType;
        return (argumentType, dataContextType);
    }

    private static (MutationEntityArgument input, IMutationManager mutationManager, ResolverArgs resolverArgs) GetMutationArgs(
        IResolveFieldContext resolveContext, Type argumentType, Type dataContextType,
        List<CustomArgumentInfo> customArgumentsInfo)
    {
        // If the "ServiceProvider" entry is not an IServiceProvider, the as cast yields null and
        // the next line throws a NullReferenceException.
        var provider = resolveContext.UserContext["ServiceProvider"] as IServiceProvider;
        var dataContext = (IDbContext)provider!.GetRequiredService(dataContextType);
        // Closes IMutationManager<> over the same context type resolved above, so the manager and
        // the data context always agree on that type.
        var mutationManagerInterface = typeof(IMutationManager<>).MakeGenericType(dataContextType);
        var mutationManager = (IMutationManager)provider.GetRequiredService(mutationManagerInterface);
        // The argument is read by its fixed field name and converted to the reflected type. The
        // direct cast throws if that type does not derive from MutationEntityArgument.
        var input = (MutationEntityArgument)resolveContext.GetArgument(argumentType, Briraria.Platform.GraphQL.Services.Common.GqlFieldNames.MutationArgument)!;
        var resolverArgs = new ResolverArgs(resolveContext, dataContext);

        // Custom argument values are added before the tuple is returned, so they are already set
        // when any Resolve method calls the manager.
        resolverArgs.AddCustomArgumentsValues(customArgumentsInfo);
        return (input, mutationManager, resolverArgs);
    }

    private static async Task<MutationPayload> ResolveAddAsync(IResolveFieldContext resolveContext, Type argumentType, Type dataContextType,
        List<CustomArgumentInfo> customArgumentsInfo)
    {
        var (input, mutationManager, resolverArgs) = GetMutationArgs(resolveContext, argumentType, dataContextType, customArgumentsInfo);
        // The manager receives the BaseContext of the resolver arguments, not the ResolverArgs
        // object itself.
        return await mutationManager.AddAsync(input, resolverArgs.BaseContext);
    }
    
    private static async Task<MutationPayload> ResolveUpdateAsync(IResolveFieldContext resolveContext, Type argumentType, Type dataContextType,
        List<CustomArgumentInfo> customArgumentsInfo)
    {
        var (input, mutationManager, resolverArgs) = GetMutationArgs(resolveContext, argumentType, dataContextType, customArgumentsInfo);
        return await mutationManager.UpdateAsync(input, resolverArgs.BaseContext);
    }

    private static async Task<MutationPayload> ResolveDeleteAsync(IResolveFieldContext resolveContext, Type argumentType, Type dataContextType,
        List<CustomArgumentInfo> customArgumentsInfo)
    {
        var (input, mutationManager, resolverArgs) = GetMutationArgs(resolveContext, argumentType, dataContextType, customArgumentsInfo);
        return await mutationManager.DeleteAsync(input, resolverArgs.BaseContext);
    }

    public static IFieldResolver CreateAddResolver(Assembly resolversAssembly, EntityAdapter entity,
        List<CustomArgumentInfo> customArgumentsInfo)
    {
        // Add and Update look up the same argument type name. Delete uses a separate one.
        var (argumentType, dataContextType) = GetArgumentAndDataContextTypes(resolversAssembly, entity, CSNames.MutateEntityArgumentTypeName(entity));

        // The lambda captures the reflected types and the list reference, so later changes to the
        // list affect every following resolution.
        return new FuncFieldResolver<object>(async resolveContext =>
            await ResolveAddAsync(resolveContext, argumentType, dataContextType, customArgumentsInfo));
    }

    public static IFieldResolver CreateUpdateResolver(Assembly resolversAssembly, EntityAdapter entity,
        List<CustomArgumentInfo> customArgumentsInfo)
    {
        var (argumentType, dataContextType) = GetArgumentAndDataContextTypes(resolversAssembly, entity, CSNames.MutateEntityArgumentTypeName(entity));

        return new FuncFieldResolver<object>(async resolveContext =>
            await ResolveUpdateAsync(resolveContext, argumentType, dataContextType, customArgumentsInfo));
    }

    public static IFieldResolver CreateDeleteResolver(Assembly resolversAssembly, EntityAdapter entity,
        List<CustomArgumentInfo> customArgumentsInfo)
    {
        // Delete uses its own argument type name, unlike Add and Update.
        var (argumentType, dataContextType) = GetArgumentAndDataContextTypes(resolversAssembly, entity, CSNames.DeleteEntityArgumentTypeName(entity));

        return new FuncFieldResolver<object>(async resolveContext =>
            await ResolveDeleteAsync(resolveContext, argumentType, dataContextType, customArgumentsInfo));
    }
}
