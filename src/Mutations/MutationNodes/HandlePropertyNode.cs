/*
 * Holds the string value sent for a blob handle property and a delegate that reads the entity's
 * current Handle. The node writes nothing itself; Process passes it to the visitor's handle
 * handler.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;

public class HandlePropertyNode<TEntity> : IPropertyNode<string>
{
	private Func<TEntity, Handle> _getHandle;

	public string PropertyValue { get; }
	public PropertyInfo PropertyInterfaceInfo { get; }

	public HandlePropertyNode(string value, PropertyInfo propertyInterfaceInfo, Func<TEntity, Handle> getHandle)
	{
		PropertyValue = value;
		PropertyInterfaceInfo = propertyInterfaceInfo;
		_getHandle = getHandle;
	}

	public async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitHandlePropertyNode(this, context);
	}

	public Handle? GetValue(TEntity currentEntity)
	{
		return _getHandle(currentEntity);
	}
}
