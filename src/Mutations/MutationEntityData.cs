/*
 * Holds the input for one entity in a mutation and acts as a node of the mutation tree. Subclasses
 * register property nodes through the protected Add* methods and supply the key values, the lookup
 * and the creation of the entity. A visitor reaches this object through IMutationNode.Process,
 * which hands it to VisitMutationEntityData, and from there walks PropertyNodes. The
 * Get*MutationNode methods wrap this object in the action node that a container stores.
 * ObjectNotFoundException builds the error to report when no entity matches the keys.
 */
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors;

namespace Briraria.Platform.GraphQL.Services.Mutations
{
    public abstract class MutationEntityData<TEntity> : IMutationEntityData<TEntity>, IMutationNode
        where TEntity : class
    {
        private const string EntityNameForUI = "EntityNameForUI";
        /// <summary>
        /// Filled on the first read of _EntityNameForUI, so the subclass's
        /// _EntityImplementationType is not queried during base construction; the result is then
        /// cached.
        /// </summary>
        private Lazy<string> _entityNameForUI;
        /// <summary>
        /// A HashSet, so the same node instance is stored only once; .NET does not guarantee its
        /// enumeration order, so visitors get the nodes in no promised order.
        /// </summary>
        private HashSet<IPropertyNode> _propertyNodes = new HashSet<IPropertyNode>();

        public string _EntityNameForUI => _entityNameForUI.Value;
        public bool? IsEntityFounded { get; set; }
        public object EntityValue { get; set; }

        protected abstract Type _EntityImplementationType { get; }

        public abstract object _CreateEntity(IDbContext db);
        public abstract object[] KeyValues { get; }
        public HashSet<IPropertyNode> PropertyNodes => _propertyNodes;
        public Type EntityType => typeof(TEntity);

        public MutationEntityData()
        {
            _entityNameForUI = new Lazy<string>(() => GetEntityLocalizedOrApiName());
        }

        /// <summary>
        /// Null by default, meaning no key-comparison expression is supplied; subclasses may
        /// override it.
        /// </summary>
        public virtual Expression<Func<TEntity, bool>> PKComparerExpression => null;
        public abstract Task<object> _FindEntity(IDbContext db, IServiceProvider serviceProvider,IMiddlewareContext baseContextData);

        /// <summary>
        /// Best to explain with an example. Say you have e.g. IEometricItem base class with DerivedEometricItem and EmbeddedEometricItem classes.
        /// Then your property defined in your interface similar to:
        /// 
        /// IEometricItem ContainsEometricItem { get; }
        /// 
        /// WHile
        /// 
        /// ICollection<DerivedEometricItem> ContainsDerivedEometricItems { get; }
        /// 
        /// Then you access it by calling GetPolymorphicCollecton(nameof(ContainsDerivedEometricItems));
        /// 
        /// You always get back ICollection that points to ContainsDerivedEometricItems of your current entity instance.
        /// </summary>
        /// <param name="entityPropertyName">Entity property name in corresponding DbContext</param>
        /// <returns>Collection that points to base layer/cad container</returns>
        public IEnumerable GetPolymorphicCollecton(string entityPropertyName)
        {
            // Reads, by reflection, the property whose name CSNames derives from
            // entityPropertyName; if no such property exists, GetProperty returns null and the
            // call throws NullReferenceException.
            return (IEnumerable)GetType().GetProperty(CSNames.MutationEntityData_LinkedPolymorphicCollection_PropertyName(entityPropertyName)).GetValue(this);
        }

        public Exception ObjectNotFoundException()
        {
            // The message combines the UI name, the implementation type name and the keys joined
            // by ", "; for example, KeyValues {5, "A"} gives "5, A". The exception is returned
            // rather than thrown, so the caller decides whether to throw it.
            var exc = new BusinessLogicException(Resources.ObjectNotFound.F(_EntityNameForUI, _EntityImplementationType.Name, string.Join(", ", KeyValues)))
            {
                // Also stores the UI name under the "EntityNameForUI" data key, so handlers can
                // read it without parsing the message.
                Data = { { EntityNameForUI, _EntityNameForUI } }
            };

            exc.SetCode("ObjectNotFound");

            return exc;
        }

        async Task IMutationNode.Process(IMutationVisitor visitor, IMiddlewareContext context)
        {
            // Double dispatch: passes this typed instance back so the visitor runs its
            // TEntity-specific handler.
            await visitor.VisitMutationEntityData<TEntity>(this, context);
        }

        /// <summary>
        /// Each call returns a new action node wrapping this data; MutationEntityDataContainer
        /// calls these to record which operation applies.
        /// </summary>
        public ActionMutationNode GetCreateMutationNode() => new MutationNodes.Actions.CreateMutationNode(this);
        public ActionMutationNode GetUpdateMutationNode() => new MutationNodes.Actions.UpdateMutationNode(this);
        public ActionMutationNode GetDeleteMutationNode() => new MutationNodes.Actions.DeleteMutationNode(this);
        public ActionMutationNode GetAttachMutationNode() => new MutationNodes.Actions.AttachMutationNode(this);

        /// <summary>
        /// Each Add* method wraps the delegates it is given in a property node and stores that
        /// node; the delegates are kept for the node's later use and are not invoked here.
        /// </summary>
        protected void AddPropertyNode<TProperty>(PropertyInfo interfacePropertyInfo, TProperty value, Action<TEntity, TProperty> saveProperty)
        {
            _propertyNodes.Add(new SimplePropertyNode<TEntity, TProperty>(value, interfacePropertyInfo, saveProperty));
        }

        protected void AddHandlePropertyNode(PropertyInfo interfacePropertyInfo, string value, Func<TEntity, Handle> getProperty)
        {
            _propertyNodes.Add(new HandlePropertyNode<TEntity>(value, interfacePropertyInfo, getProperty));
        }

        /// <summary>
        /// The two overloads differ only in getLinkedQueryable, which is a delegate over the entity
        /// and context here and an expression tree in the next overload.
        /// </summary>
        protected void AddCollectionPropertyNode<TLinkedEntity>(PropertyInfo interfacePropertyInfo, IEnumerable<MutationEntityDataContainer> value, Action<TEntity, TLinkedEntity> addLinkedItemToCollection, Func<IDbContext, IQueryable<TLinkedEntity>> getBaseQueryableOfLinkedType, Func<TEntity, IEnumerable<TLinkedEntity>> getLinkedCollection, Func<TEntity, IDbContext, IQueryable<TLinkedEntity>> getLinkedQueryable) where TLinkedEntity : class
        {
            _propertyNodes.Add(new CollectionPropertyNode<TEntity, TLinkedEntity>(value, interfacePropertyInfo, addLinkedItemToCollection, getBaseQueryableOfLinkedType, getLinkedCollection, getLinkedQueryable));
        }

        protected void AddCollectionPropertyNode<TLinkedEntity>(PropertyInfo interfacePropertyInfo, IEnumerable<MutationEntityDataContainer> value, Action<TEntity, TLinkedEntity> addLinkedItemToCollection, Func<IDbContext, IQueryable<TLinkedEntity>> getBaseQueryableOfLinkedType, Func<TEntity, IEnumerable<TLinkedEntity>> getLinkedCollection, Expression<Func<TEntity, IEnumerable<TLinkedEntity>>> getLinkedQueryable) where TLinkedEntity : class
        {
            _propertyNodes.Add(new CollectionPropertyNode<TEntity, TLinkedEntity>(value, interfacePropertyInfo, addLinkedItemToCollection, getBaseQueryableOfLinkedType, getLinkedCollection, getLinkedQueryable));
        }

        protected void AddActionMutationPropertyNode<TLinkedEntity>(PropertyInfo interfacePropertyInfo, MutationEntityDataContainer value, Action<TEntity, TLinkedEntity> saveProperty)
        {
            _propertyNodes.Add(new ActionMutationPropertyNode<TEntity, TLinkedEntity>(value, interfacePropertyInfo, saveProperty));
        }

        protected void AddComponentPropertyNode<TComponent>(PropertyInfo interfacePropertyInfo, IMutationEntityData value, Func<TEntity, TComponent> createComponent, Action<TEntity, TComponent> saveComponent, Func<TEntity, TComponent> getComponent)
        {
            _propertyNodes.Add(new ComponentPropertyNode<TEntity, TComponent>(value, interfacePropertyInfo, createComponent, saveComponent, getComponent));
        }

        protected void AddPolymorphPropertyNode<T>(PropertyInfo propertyInfo, PropertyInfo interfaceDiscriminatorInfo, MutationPolymorphicDataContainer<T> value, Action<T, object> saveProperty)
        {
            // The callback checks _propertyNodes when the node invokes it, not now, so a
            // discriminator node that is added later is still seen.
            _propertyNodes.Add(new PolymorphPropertyNode<T>(propertyInfo, value, (entity, setDefaultDiscriminatorValueMethod) =>
            {
                SetDefaultDiscriminatorValueIfNeed(interfaceDiscriminatorInfo, entity, setDefaultDiscriminatorValueMethod);
            }, saveProperty));
        }

        /// <summary>
        /// Applies the default discriminator only when no node is registered for the discriminator
        /// property, meaning the input did not set it; otherwise the supplied value stays.
        /// </summary>
        private void SetDefaultDiscriminatorValueIfNeed<T>(PropertyInfo property, T currentEntity, Action<T> setDefaultDiscriminatorValueMethod)
        {
            if (!_propertyNodes.Any(x => x.PropertyInterfaceInfo == property))
            {
                setDefaultDiscriminatorValueMethod.Invoke(currentEntity);
            }
        }

        private string GetEntityLocalizedOrApiName()
        {
            // Only attributes declared directly on the type are read, since inherit is false.
            var displayAttribute = (DisplayAttribute?)_EntityImplementationType.GetCustomAttributes(typeof(DisplayAttribute), false).FirstOrDefault();
            try
            {
                // GetName can throw InvalidOperationException when the localization lookup fails;
                // that case falls through to the type name.
                var entityNameWithTranslation = displayAttribute?.GetName();
                if (entityNameWithTranslation.HasValue())
                {
                    return entityNameWithTranslation;
                }
            }
            catch (InvalidOperationException) { }

            // This fallback is used when there is no attribute, when its name fails HasValue, or
            // when the lookup threw.
            return _EntityImplementationType.Name;
        }
    }
}
