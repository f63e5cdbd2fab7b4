/*
 * Writes a polymorphic linked entity into a property of TEntity. The value comes from the action
 * node of the linked container. Saving first lets the discriminator callback set a default
 * discriminator, and only then assigns the property.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;

public class PolymorphPropertyNode<TEntity> : IPropertyNode<object>
{
	private Action<TEntity> _setDefaultDiscriminatorValueMethod;
	private Action<TEntity, Action<TEntity>> _setDefaultDiscriminatorValueIfNeed;
	private Action<TEntity, object?> _saveProperty;

	public object PropertyValue
		=> ContainerAction.EntityData.EntityValue;

	public PropertyInfo PropertyInterfaceInfo { get; }
	public ActionMutationNode ContainerAction { get; }

	public PolymorphPropertyNode(
		PropertyInfo propertyInterfaceInfo,
		MutationPolymorphicDataContainer<TEntity> dataContainer,
		Action<TEntity, Action<TEntity>> setDefaultDiscriminatorValueIfNeed,
		Action<TEntity, object?> saveProperty)
	{
		// LinkedContainer supplies both the container whose action node holds the value and the
		// default-discriminator setter that SaveValue later passes on.
		var (container, setDefaultDiscriminatorValueMethod) = dataContainer.LinkedContainer;

		PropertyInterfaceInfo = propertyInterfaceInfo;
		ContainerAction = container.ActionMutationNode;
		_setDefaultDiscriminatorValueMethod = setDefaultDiscriminatorValueMethod;
		_saveProperty = saveProperty;
		_setDefaultDiscriminatorValueIfNeed = setDefaultDiscriminatorValueIfNeed;
	}

	public void SaveValue(TEntity currentEntity)
	{
		// The discriminator step runs before the assignment; the conditional callback decides
		// whether to invoke the default setter.
		_setDefaultDiscriminatorValueIfNeed(currentEntity, _setDefaultDiscriminatorValueMethod);
		_saveProperty(currentEntity, PropertyValue);
	}

	public async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitPolymorphPropertyNode(this, context);
	}
}
