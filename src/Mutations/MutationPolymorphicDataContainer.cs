/*
 * Links a polymorphic input to one entity container plus a callback that sets a default on the
 * entity; AddPolymorphPropertyNode passes it on to PolymorphPropertyNode.
 */
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Properties;
using System;

namespace Briraria.Platform.GraphQL.Services.Mutations
{
    public abstract class MutationPolymorphicDataContainer<TEntity>
    {
        private Tuple<MutationEntityDataContainer, Action<TEntity>> _linkedContainer;

        public Tuple<MutationEntityDataContainer, Action<TEntity>> LinkedContainer => _linkedContainer;

        protected void AddPolymorphicDataContainer(MutationEntityDataContainer container, Action<TEntity> setDefaultValue)
        {
            // Only one link is allowed per container, and a second call throws ArgumentException;
            // LinkedContainer stays null until the first call.
            if (_linkedContainer != null)
            {
                throw new ArgumentException(Resources.OperationAndObjectNotSetInContainer.F(GetType().Name));
            }

            _linkedContainer = new(container, setDefaultValue);
        }
    }
}
