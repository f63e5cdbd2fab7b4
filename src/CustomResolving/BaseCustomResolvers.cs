/*
 * Helpers for resolvers that call methods by reflection: exceptions from the called method come
 * out unwrapped, and a data context is fetched from the service provider only when the API info
 * names a context type.
 */
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.GraphQL.Services.DataLoaders;
using Briraria.Platform.Storage;
using GraphQL.DataLoader;
using GraphQL.Instrumentation;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.GraphQL.Services.CustomResolving;

public class BaseCustomResolvers
{
	protected static T WrapInvocation<T>(Func<T> action)
	{
		try
		{
			return action.Invoke();
		}
		catch (TargetInvocationException e)
		{
			// Callers see the invoked method's own exception type instead of the reflection
			// wrapper.
			throw e.InnerException!;
		}
	}

	protected static object? InvokeWrapped(MethodInfo method, object? obj, object?[]? parameters)
	{
		return WrapInvocation(() => method.Invoke(obj, parameters)!);
	}
	
	protected static IDbContext? GetDbContext(MethodApiInfo apiInfo, IServiceProvider serviceProvider)
	{
		if (apiInfo.DataContextType != null)
		{
			return (IDbContext?)serviceProvider.GetService(apiInfo.DataContextType);
		}
		return null;
	}
}
