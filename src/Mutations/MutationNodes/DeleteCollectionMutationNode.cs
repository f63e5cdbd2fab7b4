/*
 * Groups delete action nodes so that they can be processed as a single mutation node.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;

public class DeleteCollectionMutationNode : IMutationNode
{
	private IEnumerable<IMutationNode> _deleteActionMutationNodes;

	public DeleteCollectionMutationNode(IEnumerable<IMutationNode> deleteActionMutationNodes)
	{
		_deleteActionMutationNodes = deleteActionMutationNodes;
	}

	public async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		// Each node is awaited before the next starts, so the deletes run one at a time in
		// sequence order.
		foreach (var deleteNode in _deleteActionMutationNodes)
		{
			await deleteNode.Process(visitor, context);
		}
	}
}
