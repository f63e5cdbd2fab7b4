/*
 * Declares the add, update and delete entry points for entity mutations. Each one takes a
 * MutationEntityArgument plus the middleware context and asynchronously returns a MutationPayload.
 * The generic form adds no members and only ties a manager to one IDbContext type.
 */
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using System.Threading.Tasks;

namespace Briraria.Platform.GraphQL.Services.Mutations;

public interface IMutationManager
{
    Task<MutationPayload> AddAsync(MutationEntityArgument argument, IMiddlewareContext baseContextData);
    Task<MutationPayload> UpdateAsync(MutationEntityArgument argument, IMiddlewareContext baseContextData);
    Task<MutationPayload> DeleteAsync(MutationEntityArgument argument, IMiddlewareContext baseContextData);
}

/// <summary>
/// The mutation manager of one data context.
/// </summary>
public interface IMutationManager<TDbContext> : IMutationManager where TDbContext : IDbContext
{
}
