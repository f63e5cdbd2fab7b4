/*
 * Holds a plain property value from the mutation input together with the setter delegate that
 * writes it to a TEntity. Process routes the node to the visitor's simple-property handler.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;

public class SimplePropertyNode<TEntity, TProperty> : IPropertyNode<TProperty>
{
	private Action<TEntity, TProperty?> _saveProperty;
	public TProperty PropertyValue { get; }
	public PropertyInfo PropertyInterfaceInfo { get; }

	public SimplePropertyNode(TProperty value, PropertyInfo propertyInterfaceInfo, Action<TEntity, TProperty> saveProperty)
	{
		PropertyValue = value;
		PropertyInterfaceInfo = propertyInterfaceInfo;
		_saveProperty = saveProperty;
	}

	public async Task Process(IMutationVisitor visitor, IMiddlewareContext context)
	{
		await visitor.VisitSimplePropertyNode(this, context);
	}

	public void SetValue(TEntity currentEntity)
	{
		// Writes the value captured at construction unchanged, including null or default.
		_saveProperty(currentEntity, PropertyValue);
	}
}
