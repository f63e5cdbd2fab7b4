/*
 * Applies a tree of mutation nodes to a database context by finding, creating, updating, attaching
 * or deleting entities and then filling their properties. A stack of (entity, action) pairs holds
 * the entity being filled. Each action visit pushes its entity, processes the entity data's
 * property nodes, and then pops it, so property visits read their target with Peek. Nested action
 * nodes call Process, which comes back into this visitor and repeats the cycle one level deeper.
 * Entities under a polymorphic relation are recorded as owner/child pairs in a list kept on the
 * middleware context.
 */
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Configuration;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Middleware;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors
{
	/// <summary>
	/// Визитер узлов мутации
	/// </summary>
	/// <typeparam name="TDbContext"></typeparam>
	internal class MutationVisitor<TDbContext> : BaseMutationVisitor
		where TDbContext : IDbContext
	{
		private TDbContext _dbContext;
		private IServiceProvider _serviceProvider;

		/// <summary>
		/// Стек сущностей, представляющих результаты выполения мутаций.
		/// Сущности положены сверху стека по мере их обработки и создания 
		/// </summary>
		private Stack<(object, MutationActionType)> _entitiesWithAction = new Stack<(object, MutationActionType)>();
		/// <summary>
		/// When false, entities that are not found are recorded with AddNotExistedEntities and the
		/// node is skipped, instead of an exception being thrown.
		/// </summary>
		private bool _throwNotFoundEntityError = true; 

		public MutationVisitor(TDbContext db, IServiceProvider serviceProvider, IOptions<GraphQLOptions>? graphQlOptions)
		{
			_dbContext = db;
			_serviceProvider = serviceProvider;
			// A null options object keeps the default, which is to throw on a missing entity.
			_throwNotFoundEntityError = graphQlOptions?.Value.IsThrowNotFoundEntityError ?? true;
		}

		public async override Task VisitAttachMutationNode(AttachMutationNode node, IMiddlewareContext baseContextData)
		{
			// FindEntity returns null only when the entity is missing and throwing is turned off;
			// the node's property nodes are then never processed.
			var entity = await FindEntity(node, baseContextData);
			if (entity == null)
				return;

			node.EntityData.EntityValue = entity;

			// Pushing before Process makes this entity the one that every property visit below it
			// sees through Peek, and the Pop afterwards makes the parent current again.
			_entitiesWithAction.Push((entity, MutationActionType.Attach));
			await node.EntityData.Process(this, baseContextData);
			_entitiesWithAction.Pop();
		}

		public async override Task VisitUpdateMutationNode(UpdateMutationNode node, IMiddlewareContext baseContextData)
		{
			var entity = await FindEntity(node, baseContextData);
			if (entity == null)
				return;

			node.EntityData.EntityValue = entity;

			_entitiesWithAction.Push((entity, MutationActionType.Update));
			await node.EntityData.Process(this, baseContextData);
			_entitiesWithAction.Pop();
		}
		public async override Task VisitDeleteMutationNode(DeleteMutationNode node, IMiddlewareContext baseContextData)
		{
			var entity = await FindEntity(node, baseContextData);
			if (entity == null)
				return;

			// A delete pushes nothing and processes no property nodes; the entity is only marked
			// for removal and exposed through EntityValue.
			_dbContext.Remove(entity);
			node.EntityData.EntityValue = entity;
		}

		public async override Task VisitCreateMutationNode(CreateMutationNode node, IMiddlewareContext baseContextData)
		{
			// The new entity is added to the context only after Process has filled its properties
			// and run any nested actions.
			var createdEntity = node.EntityData._CreateEntity(_dbContext);
			node.EntityData.EntityValue = createdEntity;

			_entitiesWithAction.Push((createdEntity, MutationActionType.Create));
			await node.EntityData.Process(this, baseContextData);
			_dbContext.Add(createdEntity);
			_entitiesWithAction.Pop();
		}

		public async override Task VisitComponentPropertyNode<TEntity, TComponent>(ComponentPropertyNode<TEntity, TComponent> node, IMiddlewareContext baseContextData)
		{
			// A component has no action of its own, so the parent's action type is pushed with it;
			// for example, a component of an entity being updated is handled as Update too.
			var (parentEntity, action) = _entitiesWithAction.Peek();
			var parentEntityT = (TEntity)parentEntity;
			// Without entity data, the node writes its own value straight onto the parent.
			if (node.EntityData == null)
			{
				node.SaveValue(parentEntityT);
				return;
			}

			// A missing component is created and stored on the parent before its own properties
			// are processed.
			var compEntity = node.GetValue(parentEntityT);
			if (compEntity == null)
				compEntity = node.CreateComponent(parentEntityT);

			node.EntityData.EntityValue = compEntity;
			node.SaveValue(parentEntityT);

			_entitiesWithAction.Push((compEntity, action));
			await node.EntityData.Process(this, baseContextData);
			_entitiesWithAction.Pop();
		}

		public override async Task VisitHandlePropertyNode<TEntity>(HandlePropertyNode<TEntity> node, IMiddlewareContext baseContextData)
		{
			var srcHandle = node.PropertyValue;
			var (entity, actionType) = _entitiesWithAction.Peek();
			var handle = node.GetValue((TEntity)entity);

			await SetHandleSourceAsync(handle, srcHandle, baseContextData);

			// This maps the current entity's action to the handle's state, so the handle of an
			// entity being attached is marked Modified; any other action leaves it Unchanged.
			var state = actionType switch
			{
				MutationActionType.Create => EntityState.Added,
				MutationActionType.Update => EntityState.Modified,
				MutationActionType.Attach => EntityState.Modified,
				MutationActionType.RemoveFromArray => EntityState.Deleted,
				_ => EntityState.Unchanged
			};

			handle.SetEntityState(state);

			await Task.CompletedTask;
		}

		public override async Task VisitSimplePropertyNode<TEntity, TProperty>(SimplePropertyNode<TEntity, TProperty> node, IMiddlewareContext baseContextData)
		{
			var (parentEntity, _) = _entitiesWithAction.Peek();

			node.SetValue((TEntity)parentEntity);

			await Task.CompletedTask;
		}

		public override async Task VisitActionMutationPropertyNode<TEntity, TLinkedEntity>(ActionMutationPropertyNode<TEntity, TLinkedEntity> node, IMiddlewareContext baseContextData)
		{
			if (node.ContainerAction == null)
				return;

			// The nested action pushes and pops its own entity, so the Peek that follows returns
			// the parent again.
			await node.ContainerAction.Process(this, baseContextData);
			var (parentEntity, _) = _entitiesWithAction.Peek();

			// Only the entity from a created or attached action is assigned to the parent's
			// property; an updated entity is changed in place.
			if (node.ContainerAction.ActionType == MutationActionType.Create || node.ContainerAction.ActionType == MutationActionType.Attach)
				node.SaveValue((TEntity)parentEntity);
		}

		public async override Task VisitCollectionPropertyNode<TEntity, TLinkedEntity>(CollectionPropertyNode<TEntity, TLinkedEntity> node, IMiddlewareContext baseContextData)
		{
			var (currentEntity, action) = _entitiesWithAction.Peek();
			await node.LoadLinkedEntity(_dbContext, _serviceProvider, baseContextData, (TEntity)currentEntity);
			// Pairs go into the polymorphic map only when the collection's owner is itself being
			// created.
			bool addToPolymorphicMap = node.IsPolymorphic && action == MutationActionType.Create;
			foreach (var actionNode in node.ActionNodes)
			{
				switch (actionNode.ActionType)
				{
					case MutationActionType.RemoveFromArray:
						await actionNode.Process(this, baseContextData);
						break;

					case MutationActionType.Create:
						await actionNode.Process(this, baseContextData);

						if (addToPolymorphicMap)
						{
							AddToPolymorphicMap(currentEntity, actionNode.EntityData.EntityValue, baseContextData);
						}

						break;

					case MutationActionType.Update:
					case MutationActionType.Attach:
						{
							// For Update and Attach, the linked entity is looked up among those
							// loaded by LoadLinkedEntity rather than through FindEntity, but a
							// missing entity is handled the same way.
							var linkedEntity = node.GetRelatedEntity((IMutationEntityData<TLinkedEntity>)actionNode.EntityData, (TEntity)currentEntity);
							if (linkedEntity == null)
							{
								if (_throwNotFoundEntityError)
								{
									throw actionNode.EntityData.ObjectNotFoundException();
								}
								else
								{
									baseContextData.AddNotExistedEntities(actionNode);
								}
							}
							else
							{
								actionNode.EntityData.EntityValue = linkedEntity;

								_entitiesWithAction.Push((linkedEntity, actionNode.ActionType));
								await actionNode.EntityData.Process(this, baseContextData);
								_entitiesWithAction.Pop();

								if (addToPolymorphicMap)
								{
									AddToPolymorphicMap(currentEntity, actionNode.EntityData.EntityValue, baseContextData);
								}
							}
						}
						break;
				}
			}
			// The collection is written back to the owner once, after every action node has run.
			node.SaveValue((TEntity)currentEntity);
		}

		public async override Task VisitPolymorphPropertyNode<TEntity>(PolymorphPropertyNode<TEntity> node, IMiddlewareContext baseContextData)
		{
			// The current entity is read before the container action runs, because that action
			// pushes and pops its own entity.
			var (currentEntity, _) = _entitiesWithAction.Peek();
			await node.ContainerAction.Process(this, baseContextData);

			if (node.ContainerAction.ActionType != MutationActionType.RemoveFromArray)
			{
				var parentEntity = node.ContainerAction.EntityData.EntityValue;
				node.SaveValue((TEntity)currentEntity);
				// Here the container's entity is the owner and the current entity is the child,
				// which is the reverse of the order used for collections.
				AddToPolymorphicMap(parentEntity, currentEntity, baseContextData);
			}
		}

		private async Task<object> FindEntity(ActionMutationNode node, IMiddlewareContext baseContextData)
		{
			// The lookup runs in a new context that copies the user, the user data, the database
			// and the cancellation token, and passes null and false for the remaining arguments.
			var ctx = new MiddlewareContextBase(
				baseContextData.User,
				baseContextData.UserData,
				baseContextData.Db,
				null,
				false,
				baseContextData.CancellationToken);
			// Устанавливаем в контексте, что грузить сущность нужно для операции мутации.
			// Стоит это проверять в механизмах авторизации, чтобы избежать локальной неполной загрузки объекта.
			ctx.SetLoadForMutation(true);
			var entity = await node.EntityData._FindEntity(_dbContext, _serviceProvider, ctx);
			
			// Если сущность не найдена по queryField, тогда создание не требуется
			if (entity == null)
			{
				if (_throwNotFoundEntityError)
				{
					throw node.EntityData.ObjectNotFoundException();
				}
				else
				{
					baseContextData.AddNotExistedEntities(node);
				}
			}

			return entity;
		}

		private async Task SetHandleSourceAsync(Handle handle, string srcHandle, IMiddlewareContext parentBaseContextData)
		{
			// Exactly one deserializer may accept the input: two or more cause an
			// InvalidOperationException, and if none accepts it the default deserializer is used.
			var deserializers = _serviceProvider.GetServices<IMutationInputToHandleSourceDeserializer>()
				.Where(deserializer => deserializer.CanDeserialize(srcHandle)).ToArray();

			if (deserializers.Length > 1)
				throw new InvalidOperationException(string.Format(Resources.AmbigiousCall, nameof(IMutationInputToHandleSourceDeserializer)));

			var deserializer = deserializers.FirstOrDefault() ?? new DefaultMutationInputToHandleSourceDeserializer();

			var handleSource = await deserializer.DeserializeAsync(srcHandle, parentBaseContextData);

			handle.SetSource(handleSource, parentBaseContextData);
		}

		private void AddToPolymorphicMap(object ownerEntity, object linkedEntity, IMiddlewareContext baseContextData)
		{
			baseContextData.EnsurePolymorphicParentChildMap();
			// EnsurePolymorphicParentChildMap runs first so that the map exists before the cast;
			// entries are only appended, so the same pair can appear more than once.
			var map = (List<KeyValuePair<object, object>>)baseContextData.GetPolymorphicParentChildMap();
			map.Add(new KeyValuePair<object, object>(ownerEntity, linkedEntity));
		}
	}
}
