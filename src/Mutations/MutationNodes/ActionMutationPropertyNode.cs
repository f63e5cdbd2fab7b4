using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes
{
	/// <summary>
	/// Узел мутации, представляющий свойство-сущность, которая является основной сущностью мутации.
	/// Для данного типа свойств узел действия является обязательным, так как производится выполнение операци на связанной сущностью 
	/// Результат обработки действия используется как значение свойства.
	/// </summary>
	/// <typeparam name="TEntity">Тип сущности коллекции, к которой привязана мутация</typeparam>
	/// <typeparam name="TLinkedEntity">Тип свойства-сущности</typeparam>
	public class ActionMutationPropertyNode<TEntity, TLinkedEntity> : IPropertyNode<TLinkedEntity>
	{
		private Action<TEntity, TLinkedEntity?> _saveLinkedEntity;

		/// <summary>
		/// The cast fails if the nested action produced an entity of another type; it yields null
		/// when the action found nothing.
		/// </summary>
		public TLinkedEntity? PropertyValue => (TLinkedEntity)ContainerAction.EntityData.EntityValue;

		public ActionMutationNode ContainerAction { get; }

		public PropertyInfo? PropertyInterfaceInfo { get; }

		public ActionMutationPropertyNode(MutationEntityDataContainer dataContainer, PropertyInfo? propertyInterfaceInfo, Action<TEntity, TLinkedEntity?> saveLinkedEntity)
		{
			PropertyInterfaceInfo = propertyInterfaceInfo;
			// ContainerAction may be null when no container is given; the visitor then skips the
			// property.
			ContainerAction = dataContainer?.ActionMutationNode;
			_saveLinkedEntity = saveLinkedEntity;
		}

		public async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
		{
			await visitor.VisitActionMutationPropertyNode(this, context);
		}

		public void SaveValue(TEntity currentEntity)
		{
			// The value is read when this is called, so it must run after the nested action has
			// set its entity.
			_saveLinkedEntity(currentEntity, PropertyValue);
		}
	}
}
