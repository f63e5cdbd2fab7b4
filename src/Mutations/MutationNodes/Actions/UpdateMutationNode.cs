/*
 * Marks a mutation entity for update: ActionType reports update, and Process passes this node and
 * the middleware context to the visitor's update handler, which performs the work.
 */
using System;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Mutations;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;

public class UpdateMutationNode : ActionMutationNode
{
	public override MutationActionType ActionType
		=> MutationActionType.update;

	public UpdateMutationNode(IMutationEntityData entityData) : base(entityData)
	{
	}

	public override async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitUpdateMutationNode(this, context);
	}
}
