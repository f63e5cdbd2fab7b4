/*
 * Marks a mutation entity for creation: ActionType reports create, and Process passes this node
 * and the middleware context to the visitor's create handler, which performs the work.
 */
using System;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Mutations;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;

public class CreateMutationNode : ActionMutationNode
{
	public override MutationActionType ActionType
		=> MutationActionType.create;

	public CreateMutationNode(IMutationEntityData entityData) : base(entityData)
	{
	}

	public override async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitCreateMutationNode(this, context);
	}
}
