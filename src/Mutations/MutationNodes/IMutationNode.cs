using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;
using System.Reflection;
using System.Threading.Tasks;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;

public interface IMutationNode
{
    /// <summary>
    /// Мутирует все свойства, как в коллекции.<br/>
    /// Все данные хранятся в объекте мутаций и в пассивной обработке.
    /// </summary>
    Task Process(IMutationVisitor visitor, IMiddlewareContext context);
}

/// <summary>
/// A node for one property of a mutated entity; PropertyNodes compare nodes by their PropertyInfo
/// only.
/// </summary>
public interface IPropertyNode : IMutationNode
{
    PropertyInfo PropertyInterfaceInfo { get; }
}

/// <summary>
/// Typed access to the property value carried by the node.
/// </summary>
public interface IPropertyNode<TProperty> : IPropertyNode
{
    TProperty PropertyValue { get; }
}
