using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes
{
	/// <summary>
	/// Узел мутации, представляющий узел операции над данными
	/// </summary>  
	/// <param name="entityData">Данные сущности</param>
	public abstract class ActionMutationNode(IMutationEntityData entityData) : IMutationNode
	{
		/// <inheritdoc cref="IMutationNode.EntityData"/>
		public IMutationEntityData EntityData { get; } = entityData;

		/// <summary>
		/// The visitors branch on this value to choose state, linking and not-found handling.
		/// </summary>
		public abstract MutationActionType ActionType { get; }

		/// <summary>
		/// Double dispatch: each concrete node calls the matching visitor method.
		/// </summary>
		public abstract Task Process(IMutationVisitor visitor, IMiddlewareContext context);
	}
}
