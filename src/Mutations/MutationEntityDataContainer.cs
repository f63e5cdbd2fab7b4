/*
 * Records the single action (create, update, delete or attach) chosen for one entity's input,
 * stored as the action node that the entity data builds. Subclasses call at most one Set*Container
 * method; ActionMutationNode then exposes that node, or null if none was set.
 */
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes.Actions;
using Briraria.Platform.GraphQL.Services.Properties;
using System;

namespace Briraria.Platform.GraphQL.Services.Mutations
{
    public abstract class MutationEntityDataContainer
    {
        private ActionMutationNode _actionMutationNode;

        public ActionMutationNode ActionMutationNode => _actionMutationNode;

        /// <summary>
        /// All four setters share one guard: a second call on the same container throws
        /// ArgumentException, so one container never carries two operations.
        /// </summary>
        protected void SetCreateContainer(IMutationEntityData value)
        {
            if (_actionMutationNode != null)
            {
                throw new ArgumentException(Resources.OperationAndObjectNotSetInContainer.F(GetType().Name));
            }

            // The node comes from the entity data itself; for example, GetCreateMutationNode wraps
            // value in a CreateMutationNode.
            _actionMutationNode = value.GetCreateMutationNode();
        }

        protected void SetUpdateContainer(IMutationEntityData value)
        {
            if (_actionMutationNode != null)
            {
                throw new ArgumentException(Resources.OperationAndObjectNotSetInContainer.F(GetType().Name));
            }

            _actionMutationNode = value.GetUpdateMutationNode();
        }

        protected void SetDeleteContainer(IMutationEntityData value)
        {
            if (_actionMutationNode != null)
            {
                throw new ArgumentException(Resources.OperationAndObjectNotSetInContainer.F(GetType().Name));
            }

            _actionMutationNode = value.GetDeleteMutationNode();
        }

        protected void SetAttachContainer(IMutationEntityData value)
        {
            if (_actionMutationNode != null)
            {
                throw new ArgumentException(Resources.OperationAndObjectNotSetInContainer.F(GetType().Name));
            }

            _actionMutationNode = value.GetAttachMutationNode();
        }
    }
}
