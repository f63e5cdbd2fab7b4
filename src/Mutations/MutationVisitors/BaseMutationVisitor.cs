/*
 * Provides a default depth-first walk of the mutation tree that subclasses override selectively.
 * Create, update and attach action nodes descend into their entity data, which visits each of its
 * property nodes, and collection, component and polymorph property nodes then descend into their
 * children. Every property node kind first goes through VisitBasePropertyNode, a no-op hook, so
 * one override can act on all property nodes. Each step is awaited before the next, so children
 * are processed sequentially.
 */
using System;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors
{
    public abstract class BaseMutationVisitor : IMutationVisitor
    {
        public virtual async Task VisitAttachMutationNode(AttachMutationNode node,IMiddlewareContext baseContextData)
        {
            await node.EntityData.Process(this,baseContextData);
        }

        public virtual async Task VisitUpdateMutationNode(UpdateMutationNode node,IMiddlewareContext baseContextData)
        {
            await node.EntityData.Process(this,baseContextData);
        }

        public virtual async Task VisitDeleteMutationNode(DeleteMutationNode node,IMiddlewareContext baseContextData)
        {
            // Delete nodes are not descended into, so by default the property nodes of deleted
            // entity data are never visited.
            await Task.CompletedTask;
        }

        public virtual async Task VisitCreateMutationNode(CreateMutationNode node,IMiddlewareContext baseContextData)
        {
            await node.EntityData.Process(this,baseContextData);
        }

        public virtual async Task VisitComponentPropertyNode<TEntity, TComponent>(ComponentPropertyNode<TEntity, TComponent> node, IMiddlewareContext baseContextData)
        {
            await VisitBasePropertyNode(node, baseContextData);
            // A component with no entity data stops after the base hook.
            if (node.EntityData == null)
            {
                return;
            }

            await node.EntityData.Process(this,baseContextData);
        }

        public virtual async Task VisitHandlePropertyNode<TEntity>(HandlePropertyNode<TEntity> node, IMiddlewareContext baseContextData)
        {
            await VisitBasePropertyNode(node, baseContextData);
        }

        public virtual async Task VisitSimplePropertyNode<TEntity, TProperty>(SimplePropertyNode<TEntity, TProperty> node, IMiddlewareContext baseContextData)
        {
            await VisitBasePropertyNode(node, baseContextData);
        }

        public virtual async Task VisitActionMutationPropertyNode<TEntity, TLinkedEntity>(ActionMutationPropertyNode<TEntity, TLinkedEntity> node,IMiddlewareContext baseContextData)
        {
            await VisitBasePropertyNode(node, baseContextData);
        }

        public virtual async Task VisitCollectionPropertyNode<TEntity, TLinkedEntity>(CollectionPropertyNode<TEntity, TLinkedEntity> node,IMiddlewareContext baseContextData) where TEntity : class where TLinkedEntity : class
        {
            await VisitBasePropertyNode(node, baseContextData);

            // Each child is processed with this same visitor, so nested actions follow the same
            // rules as the top-level ones.
            foreach (var child in node.ActionNodes)
            {
                await child.Process(this, baseContextData);
            }
        }

        public virtual async Task VisitPolymorphPropertyNode<TEntity>(PolymorphPropertyNode<TEntity> node,IMiddlewareContext baseContextData)
        {
            await VisitBasePropertyNode(node, baseContextData);
            await node.ContainerAction.Process(this,baseContextData);
        }

        public virtual async Task VisitMutationEntityData<TEntity>(MutationEntityData<TEntity> node,IMiddlewareContext baseContextData) where TEntity : class
        {
            foreach (var child in node.PropertyNodes)
            {
                await child.Process(this,baseContextData);
            }
        }

        /// <summary>
        /// Empty by default; an override runs for every property node kind, including those with
        /// children, before their children are visited.
        /// </summary>
        protected virtual async Task VisitBasePropertyNode(IPropertyNode node,IMiddlewareContext baseContextData)
        {
            await Task.CompletedTask;
        }
    }
}
