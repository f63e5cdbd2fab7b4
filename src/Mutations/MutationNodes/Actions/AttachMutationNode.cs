/*
 * Marks a mutation entity for attachment: ActionType reports attach, and Process passes this node
 * and the middleware context to the visitor's attach handler, which performs the work.
 */
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;

public class AttachMutationNode : ActionMutationNode
{
	public override MutationActionType ActionType => MutationActionType.attach;

	public AttachMutationNode(IMutationEntityData entityData) : base(entityData)
	{
	}

	public override async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitAttachMutationNode(this, context);
	}
}
