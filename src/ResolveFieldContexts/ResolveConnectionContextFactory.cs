/*
 * Maps a connection kind to its resolve-context class: Paged yields a context with row-index
 * cursors, and Cursored yields one with opaque cursors.
 */
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Services.Resolvers;
using System;

namespace Briraria.Platform.GraphQL.Services.ResolveFieldContexts
{
    public class ResolveConnectionContextFactory
    {
        public static BaseResolveConnectionContext Create(ConnectionTypeEnum connectionType,
            ResolverArgs resolverArgs, ResolveConnectionContextArgs connectionArgs)
        {
            BaseResolveConnectionContext result;

            switch (connectionType)
            {
                case ConnectionTypeEnum.Paged:
                    result = new PagedResolveConnectionContext(resolverArgs, connectionArgs);
                    break;
                case ConnectionTypeEnum.Cursored:
                    result = new CursoredResolveConnectionContext(resolverArgs, connectionArgs);
                    break;
                default:
                    // Any other value throws NotSupportedException with the value's name as its
                    // message.
                    throw new NotSupportedException(connectionType.ToString());
            }

            return result;
        }
    }
}
