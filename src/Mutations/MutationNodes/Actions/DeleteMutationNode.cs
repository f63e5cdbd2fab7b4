/*
 * Marks a mutation entity for deletion: ActionType reports delete, and Process passes this node
 * and the middleware context to the visitor's delete handler, which performs the work.
 */
using System;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Mutations;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;

public class DeleteMutationNode : ActionMutationNode
{
	public override MutationActionType ActionType
		=> MutationActionType.delete;

	public DeleteMutationNode(IMutationEntityData entityData) : base(entityData)
	{
	}

	public override async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitDeleteMutationNode(this, context);
	}
}
