/*
 * Appends the GraphQL arguments for a connection field or a keyed lookup to a list of
 * QueryArgument that the caller owns. AddConnectionArguments picks the paged or cursored variant.
 * Both variants add after, first, before and last, then an orderby list and a filter. The orderby
 * and filter graph types are closed at runtime from the node entity's order and filter CLR types,
 * found in the given assembly. AddPKArgument separately adds a primary-key input argument when the
 * entity has one.
 */
using GraphQL.Types;
using System.Collections.Generic;
using System.Reflection;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Types;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    public class ConnectionArgumentsBuilder
    {
        /// <summary>
        /// Only ConnectionTypeEnum.Paged takes the paged path; every other value gets the cursored
        /// arguments. The list is changed in place and nothing checks for names already in it, so
        /// calling this twice on one list yields duplicate argument names.
        /// </summary>
        public static void AddConnectionArguments(List<QueryArgument> arguments, GqlEntityAdapter nodeEntity, ConnectionTypeEnum connectionType, Assembly assembly)
        {
            if (connectionType == ConnectionTypeEnum.Paged)
                AddPagedArguments(arguments, nodeEntity, assembly);
            else
                AddCursoredArguments(arguments, nodeEntity, assembly);
        }
        /// <summary>
        /// Adds six arguments in a fixed order. It differs from AddCursoredArguments only in the
        /// descriptions given to after and before.
        /// </summary>
        public static void AddPagedArguments(List<QueryArgument> arguments, IGqlEntityTypeAdapter nodeEntity, Assembly assembly)
        {
            arguments.Add(
                new QueryArgument(new StringGraphType())
                {
                    Name = "after",
                    Description = Resources.ConnectionPagedAfter,
                });
            arguments.Add(
                new QueryArgument(new IntGraphType())
                {
                    Name = "first",
                    Description = Resources.ConnectionFirst,
                });
            arguments.Add(
                new QueryArgument(new StringGraphType())
                {
                    Name = "before",
                    Description = Resources.ConnectionPagedBefore,
                });
            arguments.Add(
                new QueryArgument(new IntGraphType())
                {
                    Name = "last",
                    Description = Resources.ConnectionLast,
                });
            // MakeGenericType is needed because the order type is known only at runtime. If
            // GetOrderType returns X, the argument type is
            // ListGraphType<NonNullGraphType<OrderItemGraphType<X>>>. The list itself may be
            // omitted or null, but no element in it may be null.
            var orderType = typeof(ListGraphType<>).MakeGenericType(
                typeof(NonNullGraphType<>).MakeGenericType(typeof(OrderItemGraphType<>).MakeGenericType(nodeEntity.GetOrderType(assembly))));
            // The filter is a single FilterGraphType<F> object for the entity's filter type F, not
            // a list. Neither orderby nor filter is wrapped in NonNullGraphType, so both stay
            // optional.
            var filterType = typeof(FilterGraphType<>).MakeGenericType(nodeEntity.GetFilterType(assembly));
            arguments.Add(
                new QueryArgument(orderType)
                {
                    Name = "orderby",
                    Description = Resources.OrderByArgument,
                });
            arguments.Add(
                new QueryArgument(filterType)
                {
                    Name = "filter",
                    Description = Resources.FilterArgument,
                });
        }
        /// <summary>
        /// Adds the same six arguments, in the same order and with the same types, as the paged
        /// variant. Only the after and before descriptions come from the cursored resources.
        /// </summary>
        public static void AddCursoredArguments(List<QueryArgument> arguments, IGqlEntityTypeAdapter nodeEntity, Assembly assembly)
        {
            arguments.Add(
                new QueryArgument(new StringGraphType())
                {
                    Name = "after",
                    Description = Resources.ConnectionCursoredAfter,
                });
            arguments.Add(
                new QueryArgument(new IntGraphType())
                {
                    Name = "first",
                    Description = Resources.ConnectionFirst,
                });
            arguments.Add(
                new QueryArgument(new StringGraphType())
                {
                    Name = "before",
                    Description = Resources.ConnectionCursoredBefore,
                });
            arguments.Add(
                new QueryArgument(new IntGraphType())
                {
                    Name = "last",
                    Description = Resources.ConnectionLast,
                });

            var orderType = typeof(ListGraphType<>).MakeGenericType(
                typeof(NonNullGraphType<>).MakeGenericType(typeof(OrderItemGraphType<>).MakeGenericType(nodeEntity.GetOrderType(assembly))));
            var filterType = typeof(FilterGraphType<>).MakeGenericType(nodeEntity.GetFilterType(assembly));

            arguments.Add(
                new QueryArgument(orderType)
                {
                    Name = "orderby",
                    Description = Resources.OrderByArgument,
                });
            arguments.Add(
                new QueryArgument(filterType)
                {
                    Name = "filter",
                    Description = Resources.FilterArgument,
                });
        }

        /// <summary>
        /// Adds at most one argument, named by GqlFieldNames.PrimaryKeyInput.
        /// </summary>
        public static void AddPKArgument(List<QueryArgument> arguments, IGqlEntityTypeAdapter nodeEntity)
        {
            // A GqlEntityAdapter supplies its own PKInputGT. A GqlApiQueryAdapter supplies the
            // PKInputGT of the entity adapter it wraps. Any other implementation of the interface
            // yields null.
            InputObjectGraphType pkgt = (nodeEntity as GqlEntityAdapter)?.PKInputGT ?? (nodeEntity as GqlApiQueryAdapter)?.GqlEntityAdapter.PKInputGT;
            // With no PK input type the list is left unchanged, so the field gets no primary-key
            // argument.
            if (pkgt != null)
                arguments.Add(
                    new QueryArgument(pkgt)
                    {
                        Name = GqlFieldNames.PrimaryKeyInput,
                        Description = Resources.PrimaryKeyInput,
                    });
        }
    }
}
