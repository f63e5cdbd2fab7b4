/*
 * Declares a visitor over mutation nodes, with one asynchronous method for each node kind. Each
 * method receives the node and the middleware context of the current request. An implementation
 * can therefore run its own logic for every kind without the node classes holding that logic. The
 * generic methods carry the node's entity type and its related type, so handlers work with typed
 * values.
 */
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;

public interface IMutationVisitor
{
    Task VisitCreateMutationNode(CreateMutationNode node, IMiddlewareContext baseContextData);
    Task VisitAttachMutationNode(AttachMutationNode node, IMiddlewareContext baseContextData);
    Task VisitUpdateMutationNode(UpdateMutationNode node, IMiddlewareContext baseContextData);
    Task VisitDeleteMutationNode(DeleteMutationNode node, IMiddlewareContext baseContextData);
    Task VisitActionMutationPropertyNode<TEntity, TLinkedEntity>(ActionMutationPropertyNode<TEntity, TLinkedEntity> node, IMiddlewareContext baseContextData);
    Task VisitComponentPropertyNode<TEntity, TComponent>(ComponentPropertyNode<TEntity, TComponent> node, IMiddlewareContext baseContextData);
    Task VisitSimplePropertyNode<TEntity, TProperty>(SimplePropertyNode<TEntity, TProperty> node, IMiddlewareContext baseContextData);
    Task VisitHandlePropertyNode<TEntity>(HandlePropertyNode<TEntity> node, IMiddlewareContext baseContextData);

    /// <summary>
    /// Unlike most of the other generic visit methods, this one restricts both entity types to
    /// reference types.
    /// </summary>
    Task VisitCollectionPropertyNode<TEntity, TLinkedEntity>(
        CollectionPropertyNode<TEntity, TLinkedEntity> node,
        IMiddlewareContext baseContextData)
            where TEntity : class
            where TLinkedEntity : class;
            
    Task VisitPolymorphPropertyNode<TEntity>(PolymorphPropertyNode<TEntity> node, IMiddlewareContext baseContextData);

    /// <summary>
    /// Requires TEntity to be a reference type, as the collection visit method does.
    /// </summary>
    Task VisitMutationEntityData<TEntity>(MutationEntityData<TEntity> node, IMiddlewareContext baseContextData)
        where TEntity : class;
}
