using Briraria.Platform.Storage;
using System;

namespace Briraria.Platform.GraphQL.Services.Queries
{
    /// <summary>
    /// The base class for all queries. It contains a service provider and the current db context.
    /// Queries that extend this class get access to the Db and the ServiceProvider.
    /// </summary>
    public abstract class BaseQuery
    {
        /// <summary>
        /// Both members are set by whoever creates the query; the constructor assigns nothing.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        public IDbContext DbContext { get; set; }

        protected BaseQuery()
        {
        }
    }
}
