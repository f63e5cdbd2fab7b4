/*
 * Mutation argument that exposes entity input data and builds a fresh payload.
 */
using Briraria.Platform.GraphQL.Mutations;
using System.Collections.Generic;

namespace Briraria.Platform.GraphQL.Services.Mutations
{
    public class MutationEntityArgument : IMutationArgument, IStandardMutationArgument
    {
        public string ClientMutationId { get; set; }

        /// <summary>
        /// Both data properties are getter-only and return null unless a subclass overrides them.
        /// </summary>
        public virtual IMutationEntityData MutationData { get; }
        public virtual IEnumerable<IMutationEntityData> MutationDataList { get; }
    
        public virtual MutationPayload CreatePayload() => new();
    }
}
