/*
 * Carries mutation data for an embedded component property, with delegates that create, read and
 * store the component on a TEntity. Process passes the node to the visitor, which chooses which
 * delegates to call.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;

public class ComponentPropertyNode<TEntity, TComponent> : IPropertyNode<TComponent>
{
	private Func<TEntity, TComponent> _createComponent;
	private Action<TEntity, TComponent> _saveComponent;
	private Func<TEntity, TComponent> _getComponent;

	/// <summary>
	/// The entity data's EntityValue is cast to TComponent. If there is no entity data, the cast is
	/// applied to null.
	/// </summary>
	public TComponent PropertyValue
		=> (TComponent)EntityData?.EntityValue;

	public IMutationEntityData EntityData { get; }
	public PropertyInfo PropertyInterfaceInfo { get; }

	public ComponentPropertyNode(
		IMutationEntityData entityData,
		PropertyInfo propertyInterfaceInfo,
		Func<TEntity, TComponent> createComponent,
		Action<TEntity, TComponent> saveComponent,
		Func<TEntity, TComponent> getComponent)
	{
		PropertyInterfaceInfo = propertyInterfaceInfo;
		EntityData = entityData;
		_createComponent = createComponent;
		_saveComponent = saveComponent;
		_getComponent = getComponent;
	}

	public TComponent CreateComponent(TEntity currentEntity)
	{
		return _createComponent(currentEntity);
	}

	public async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitComponentPropertyNode(this, context);
	}

	public void SaveValue(TEntity currentEntity)
	{
		// Stores PropertyValue as it is, including null.
		_saveComponent(currentEntity, PropertyValue);
	}

	public object GetValue(TEntity currentEntity)
	{
		return _getComponent(currentEntity);
	}
}
