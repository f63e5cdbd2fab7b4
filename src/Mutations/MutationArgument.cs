/*
 * Minimal mutation argument carrying only the client mutation identifier.
 */
using Briraria.Platform.GraphQL.Mutations;

namespace Briraria.Platform.GraphQL.Services.Mutations
{
    public class MutationArgument : IMutationArgument
    {
        public string ClientMutationId { get; set; }
    }
}
