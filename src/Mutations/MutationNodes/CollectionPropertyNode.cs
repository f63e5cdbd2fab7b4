/*
 * Represents a collection navigation of TEntity in a mutation: the child action nodes plus
 * delegates that read, query and add to the linked collection. A visitor receives the node through
 * Process. It can then load existing children with LoadLinkedEntity, find a loaded child by key
 * with GetRelatedEntity, and write children with SaveValue. Updated children are searched only
 * within the entity's own collection, and attached children across the whole linked type.
 */
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Mutations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;
using Briraria.Platform.GraphQL.Services.Extensions;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;

public class CollectionPropertyNode<TEntity, TLinkedEntity> : IPropertyNode<IEnumerable<TLinkedEntity>>
	where TEntity : class
	where TLinkedEntity : class
{
	private Action<TEntity, TLinkedEntity> _addLinkedItemToCollection;
	private Func<IDbContext, IQueryable<TLinkedEntity>> _getBaseQueryableOfLinkedType;
	private Func<TEntity, IDbContext, IQueryable<TLinkedEntity>> _getLinkedQueryable;
	private Func<TEntity, IEnumerable<TLinkedEntity>> _getLinkedCollection;

	/// <summary>
	/// Deferred, so every enumeration re-reads ActionNodes. Delete actions and items without a
	/// value are skipped: given create(A), delete(B) and an update with a null value, it yields
	/// only A.
	/// </summary>
	public IEnumerable<TLinkedEntity> PropertyValue
		=> ActionNodes
			.Where(x => x.ActionType != MutationActionType.delete)
			.Where(x => x.EntityData.EntityValue != null)
			.Select(x => x.EntityData.EntityValue)
			.Cast<TLinkedEntity>();

	public IEnumerable<ActionMutationNode> ActionNodes { get; }
	public PropertyInfo PropertyInterfaceInfo { get; }
	public bool IsPolymorphic { get; }

	public CollectionPropertyNode(
		IEnumerable<MutationEntityDataContainer> containerMutationNodes,
		PropertyInfo propertyInterfaceInfo,
		Action<TEntity, TLinkedEntity> addLinkedItemToCollection,
		Func<IDbContext, IQueryable<TLinkedEntity>> getBaseQueryableOfLinkedType,
		Func<TEntity, IEnumerable<TLinkedEntity>> getLinkedCollection,
		Func<TEntity, IDbContext, IQueryable<TLinkedEntity>> getLinkedQueryable)
	{
		ActionNodes = containerMutationNodes.Select(x => x.ActionMutationNode);
		PropertyInterfaceInfo = propertyInterfaceInfo;
		// This constructor takes the per-entity query as a delegate and marks the node
		// polymorphic; the other constructor derives that query from a navigation expression.
		IsPolymorphic = true;

		_addLinkedItemToCollection = addLinkedItemToCollection;
		_getBaseQueryableOfLinkedType = getBaseQueryableOfLinkedType;
		_getLinkedCollection = getLinkedCollection;
		_getLinkedQueryable = getLinkedQueryable;
	}

	public CollectionPropertyNode(
		IEnumerable<MutationEntityDataContainer> containerMutationNodes,
		PropertyInfo propertyInterfaceInfo,
		Action<TEntity, TLinkedEntity> addLinkedItemToCollection,
		Func<IDbContext, IQueryable<TLinkedEntity>> getBaseQueryableOfLinkedType,
		Func<TEntity, IEnumerable<TLinkedEntity>> getLinkedCollection,
		Expression<Func<TEntity, IEnumerable<TLinkedEntity>>> getLinkedQueryable)
	{
		ActionNodes = containerMutationNodes.Select(x => x.ActionMutationNode);
		PropertyInterfaceInfo = propertyInterfaceInfo;
		IsPolymorphic = false;

		_addLinkedItemToCollection = addLinkedItemToCollection;
		_getBaseQueryableOfLinkedType = getBaseQueryableOfLinkedType;
		_getLinkedCollection = getLinkedCollection;
		// Wraps the navigation expression in the same entity-and-context delegate shape, using the
		// context entry's collection query.
		_getLinkedQueryable = (entity, dbcontext) => dbcontext.Entry(entity).Collection(getLinkedQueryable).Query();
	}

	public async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitCollectionPropertyNode(this, context);
	}

	public TLinkedEntity? GetRelatedEntity(IMutationEntityData<TLinkedEntity> actionEntityData, TEntity currentEntity)
	{
		// The comparer is compiled on every call and applied in memory to the collection as
		// currently loaded. Only children already present can be found; with no match the result
		// is the default.
		var filter = actionEntityData.PKComparerExpression.Compile();

		return _getLinkedCollection(currentEntity)
			.Where(filter)
			.FirstOrDefault();
	}

	public virtual void SaveValue(TEntity currentEntity)
	{
		foreach (var linkedItem in PropertyValue)
		{
			_addLinkedItemToCollection(currentEntity, linkedItem);
		}
	}

	public async Task LoadLinkedEntity(IDbContext dbContext, IServiceProvider serviceProvider, IMiddlewareContext context, TEntity currentEntity)
	{
		// Updated children must already belong to the entity, so they are looked up only in its
		// own collection query.
		var updatedItems = GetChildItems(MutationActionType.update);
		if (updatedItems.Any())
		{
			await LoadLinkedEntities(
				_getLinkedQueryable(currentEntity, dbContext),
				updatedItems,
				serviceProvider,
				context,
				currentEntity);
		}

		// Attached children are looked up among all stored entities of the linked type.
		var attachedItems = GetChildItems(MutationActionType.attach);
		if (attachedItems.Any())
		{
			await LoadLinkedEntities(
				_getBaseQueryableOfLinkedType(dbContext),
				attachedItems,
				serviceProvider,
				context,
				currentEntity);
		}
	}

	private List<IMutationEntityData> GetChildItems(MutationActionType actionType)
	{
		// Materialised so that Any and the later Count do not enumerate the action nodes again.
		return ActionNodes
			.Where(ci => ci.ActionType == actionType)
			.Select(ci => ci.EntityData)
			.ToList();
	}

	private async Task LoadLinkedEntities(
		IQueryable<TLinkedEntity> query,
		List<IMutationEntityData> linkedEntities,
		IServiceProvider serviceProvider,
		IMiddlewareContext context,
		TEntity currentEntity)
	{
		// Narrows the query to entities that match each item's key comparer. Every item must
		// implement IMutationEntityData of TLinkedEntity, or the cast throws.
		query = query.In(linkedEntities.Cast<IMutationEntityData<TLinkedEntity>>().Select(x => x.PKComparerExpression));

		var queryContext = new QueryContext<TLinkedEntity>(context);
		queryContext.SetLoadForMutation(true);
		queryContext.SetExpectedCount(linkedEntities.Count);

		var children = await query.ToListAsync(serviceProvider, queryContext);
		foreach (var child in children)
		{
			// Each loaded child goes into the entity's collection through the same callback that
			// SaveValue uses.
			_addLinkedItemToCollection(currentEntity, child);
		}
	}
}
