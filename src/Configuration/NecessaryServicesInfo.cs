/*
 * Lists the DbContext implementation types and derives every distinct interface they implement
 * that extends IDbContext, leaving out IDbContext itself.
 */
using Briraria.Platform.Storage;

namespace Briraria.Platform.GraphQL.Services.Configuration;

internal class NecessaryServicesInfo
{
    public Type[] DbContextImplementedTypes { get; init; }

    public IEnumerable<Type> DbContextInterfaces
    {
        get
        {
            return DbContextImplementedTypes.SelectMany(d => d.GetInterfaces()
                    .Where(i => i.IsAssignableTo(typeof(IDbContext)) && i != typeof(IDbContext)))
                .Distinct();
        }
    }
}
