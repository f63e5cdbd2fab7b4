/*
 * Reads the paging, ordering, filtering and primary-key arguments of a connection field once, at
 * construction, and keeps flags for which parts of the connection the query selected. Concrete
 * subclasses turn the before and after cursors into their own positions, build a loader key from
 * these values and pick the query strategy that runs the page. First and last are not cached: they
 * are re-read and checked on each access.
 */
using GraphQL;
using Briraria.Platform.GraphQL.Services.CursorConverters;
using Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.ResolveFieldContexts
{
    /// <summary>
    /// based on the user/platform arguments, produces a context for resolution that handles determining the query strategy, and builds ordering/filtering inputs.
    /// </summary>
    public abstract class BaseResolveConnectionContext : ResolveFieldContext
    {
        #region Inner Members
        /// <summary>
        /// Used only when neither first nor last is given; the constructor replaces it with
        /// connectionArgs.DefaultPageSize when that is set.
        /// </summary>
        private readonly int _defaultPageSize = 10;
        /// <summary>
        /// One Guid per context instance, created on first use. Subclasses return it as the loader
        /// key when a filter is set, so such requests get a key of their own.
        /// </summary>
        protected readonly Lazy<Guid> UniqueId = new Lazy<Guid>(() => Guid.NewGuid());
        #endregion Inner Members

        #region Public Members

        public abstract CursorConverter CursorConverter { get;}

        public ResolverArgs ResolverArgs { get; }

        public MiddlewareContextBase BaseContext => ResolverArgs.BaseContext;

        public Type OrderItemType { get; set; }

        public Type OrderItemArrayType { get; set; }

        public Type FilterType { get; set; }

        public string After { get; private set; }

        public string Before { get; private set; }

        public Dictionary<string, object> Pk { get; private set; }

        /// <summary>
        /// A negative value throws a ClientCodeException on every read. A missing argument matches
        /// neither range and falls to the discard, giving null.
        /// </summary>
        public int? First => this.GetArgument<int?>("first", null) switch
        {
            >= 0 and var f => f,
            < 0 => throw new ClientCodeException(Resources.ParameterCantBeLessThanZero.F("first")),
            _ => null,
        };

        protected int? LastInner => this.GetArgument<int?>("last", null) switch
        {
            >= 0 and var l => l,
            < 0 => throw new ClientCodeException(Resources.ParameterCantBeLessThanZero.F("last")),
            _ => null,
        };

        /// <summary>
        /// Virtual so a subclass can return an adjusted value, while LastInner keeps the raw
        /// argument.
        /// </summary>
        public virtual int? Last => LastInner;

        public OrderItemsContainer OrderBy { get; private set; }

        public QueryFilter Filter { get; private set; }

        /// <summary>
        /// Example: with first absent and last 5 this gives 5; with neither, it gives 10 or the
        /// configured default. Because Last is virtual, a subclass's adjusted last feeds in here.
        /// </summary>
        public int PageSize => First ?? Last ?? _defaultPageSize;

        /// <summary>
        /// True for a request of the final N rows with no before cursor to anchor them.
        /// </summary>
        public bool LastRecordsRequested => Last != null && string.IsNullOrEmpty(Before);

        public bool TotalCountRequested { get; private set; }

        public bool AnyRequested { get; private set; }

        public bool ItemsOrEdgesRequested { get; private set; }

        public bool PageInfoRequested { get; private set; }

        public bool PageByPKRequested => Pk != null;

        public IServiceProvider ServiceProvider { get; }


        #endregion Public Members

        #region Constructor

        public BaseResolveConnectionContext(ResolverArgs resolverArgs, ResolveConnectionContextArgs connectionArgs) : base(resolverArgs.ResolveContext)
        {
            var resolveContext = resolverArgs.ResolveContext;

            ResolverArgs = resolverArgs;

            ServiceProvider = resolverArgs.ServiceProvider;

            if( connectionArgs.DefaultPageSize != null )
            {
                _defaultPageSize = connectionArgs.DefaultPageSize.Value;
            }

            After = this.GetArgument<string>(GqlFieldNames.Filter_After);
            Before = this.GetArgument<string>(GqlFieldNames.Filter_Before);
            Pk = this.GetArgument<Dictionary<string,object>>( GqlFieldNames.PrimaryKeyInput );

            TotalCountRequested = resolveContext.HasField(GqlFieldNames.ConnectionType_TotalCount);
            AnyRequested = resolveContext.HasField(GqlFieldNames.ConnectionType_Any);
            ItemsOrEdgesRequested = resolveContext.HasField(GqlFieldNames.ConnectionType_Edges) || resolveContext.HasField(GqlFieldNames.ConnectionType_Items);
            PageInfoRequested = resolveContext.HasField(GqlFieldNames.ConnectionType_PageInfo);

            OrderItemType = connectionArgs.OrderItemType;
            OrderItemArrayType = connectionArgs.OrderItemArrayType;
            FilterType = connectionArgs.FilterType;

            // The order argument is read with the runtime array type from connectionArgs, so it
            // arrives as object and is cast to Array before its elements become OrderItems.
            var orderBy = this.GetArgument(OrderItemArrayType, "orderby", null);

            if( orderBy != null )
            {
                OrderBy = new OrderItemsContainer( OrderItemType, resolverArgs.ServiceProvider, ((Array)orderBy).Cast<OrderItem>());
            }
            else
            {
                OrderBy = new OrderItemsContainer( OrderItemType, resolverArgs.ServiceProvider, null );
            }

            // Runs in both branches, including when no order was given.
            OrderBy.AddPKIfNeeded();

            // Null when no filter argument was passed; subclasses use that null to choose between
            // a shared key and a per-instance loader key.
            Filter = (QueryFilter)this.GetArgument(FilterType, "filter", null);
        }
        #endregion Constructor

        public abstract string GetUniqueLoaderKey();

        /// <summary>
        /// The primary key argument as name:value pairs for the loader key; empty without it.
        /// </summary>
        protected string GetPkKey() => Pk is null ? "" : string.Join(",", Pk.Select(x => $"{x.Key}:{x.Value}"));
        
        /// <summary>
        /// Subclasses choose a row-number strategy when the primary-key argument is present and a
        /// plain one otherwise.
        /// </summary>
        public abstract ConnectionQueryStrategy<TEntity> CreateQueryStrategy<TEntity>() where TEntity : class, IKeyedEntity;

    }
}
