/*
 * Turns custom resolver methods, described by MethodApiInfo, into fields on a graph type that a
 * subclass supplies. AddField inspects the method's return type, unwrapping Task<T>, and calls one
 * of five abstract hooks: batching, void, queryable entity, entity sequence or general. The three
 * generic hooks are reached through reflection, with the entity or result type as the type
 * argument. Protected helpers map CLR types to graph types through the shared BrirariaSchema, and
 * add fields with a duplicate-name check against BaseGraphType.
 */
using GraphQL.Types;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Services.CustomResolving;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Common;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    public abstract class CustomGTBuilder
    {
        /// <summary>
        /// AddField calls exactly one of these hooks per method. The three generic ones are found
        /// by their string names through reflection, so renaming them breaks dispatch when the
        /// schema is built.
        /// </summary>
        protected abstract void AddVoidMethod(MethodApiInfo apiInfo);
        protected abstract void AddGeneralMethodTyped<TEntity>(MethodApiInfo apiInfo);
        protected abstract void AddQueryableMethodTyped<TEntity>(MethodApiInfo apiInfo) where TEntity : class, IKeyedEntity;
        protected abstract void AddEnumerableMethodTyped<TEntity>(MethodApiInfo apiInfo) where TEntity : class;
        protected abstract void AddBatchingField(MethodApiInfo apiInfo);

        public BrirariaSchema Schema { get; private set; }
        public List<GqlEntityAdapter> AllEntities { get; private set; }
        public Assembly ResolversAssembly { get; }

        /// <summary>
        /// This stays null unless a subclass overrides it. AddFieldIfNotExists reads it and adds
        /// fields to it, so a subclass must return the object graph type that receives the custom
        /// fields.
        /// </summary>
        protected virtual IObjectGraphType BaseGraphType { get; }

        public CustomGTBuilder(BrirariaSchema schema, List<GqlEntityAdapter> allEntities, Assembly resolversAssembly)
        {
            Schema = schema;
            AllEntities = allEntities;
            ResolversAssembly = resolversAssembly;
        }

        private void AddGeneralMethod(MethodApiInfo apiInfo, Type entityType)
        {
            try
            {
                // GetType() is the runtime subclass, so GetMethod with NonPublic | Instance finds
                // its protected override. If entityType breaks the hook's generic constraints,
                // MakeGenericMethod throws ArgumentException, which this catch does not unwrap.
                var method = GetType().GetMethod("AddGeneralMethodTyped", BindingFlags.NonPublic | BindingFlags.Instance);
                method.MakeGenericMethod(entityType).Invoke(this, new object[] { apiInfo });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the hook's own exception, such as a CustomCodeException, instead of the
                // reflection wrapper, so callers can catch it by its type.
                throw ex.InnerException;
            }
        }

        private void AddQueryableMethod(MethodApiInfo apiInfo, Type entityType)
        {
            try
            {
                var method = GetType().GetMethod("AddQueryableMethodTyped", BindingFlags.NonPublic | BindingFlags.Instance);
                method.MakeGenericMethod(entityType).Invoke(this, new object[] { apiInfo });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        private void AddIEnumerableMethod(MethodApiInfo apiInfo, Type entityType)
        {
            try
            {
                var method = GetType().GetMethod("AddEnumerableMethodTyped", BindingFlags.NonPublic | BindingFlags.Instance);
                method.MakeGenericMethod(entityType).Invoke(this, new object[] { apiInfo });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        
        /// <summary>
        /// Takes the element type of an array, or the first generic argument of another enumerable
        /// type. It returns that type only when its full name matches a registered entity
        /// interface. List&lt;int&gt; yields null, and so does an array of an unregistered class.
        /// </summary>
        private Type EnumerableEntityType(TypeInfo typeInfo)
        {
            if (!typeInfo.IsEnumerable())
                return null;
            Type genericType = typeInfo.IsArray ? typeInfo.GetElementType() : typeInfo.GenericTypeArguments.FirstOrDefault();
            if (genericType == null)
                return null;

            if (!this.AllEntities.Any(e => e.Entity.CSInterfaceFullName == genericType.FullName))
                return null;

            return genericType;
        }
        protected IGraphType GetScalarArgumentGT(Type type)
        {
            return Schema.GetMappingType(type, true);
        }

        protected IGraphType GetScalarReturnGT(Type type)
        {
            return Schema.GetMappingType(type, false);
        }

        /// <summary>
        /// Matches the FullName of the interface type against each entity's CSInterfaceFullName,
        /// and the first match wins. Without throwOnNotFound, a miss returns null.
        /// </summary>
        protected GqlEntityAdapter GetEntity(Type entityInterfaceType, bool throwOnNotFound = false)
        {
            var entity = AllEntities.FirstOrDefault(e => e.Entity.CSInterfaceFullName == entityInterfaceType.FullName);
            if (entity == null && throwOnNotFound)
                throw new CustomCodeException(Resources.CustomTypeDoesntMatchEntity.F(entityInterfaceType.FullName));
            return entity;
        }

        /// <summary>
        /// Finds the generated order-item and filter classes in ResolversAssembly by their CSNames
        /// full names. The order-by type is a one-dimensional array of the order-item class, so
        /// OrderItem becomes OrderItem[].
        /// </summary>
        protected ResolveConnectionContextArgs CreateConnectionContextArgs(Type entityType)
        {
            GqlEntityAdapter entityAdapter = GetEntity(entityType, true);
            var orderItemType = ResolversAssembly.GetType(CSNames.OrderItemClassFullName(entityAdapter.Entity));
            var orderByType = orderItemType.MakeArrayType();
            var filterType = ResolversAssembly.GetType(CSNames.FilterClassFullName(entityAdapter.Entity));

            return new ResolveConnectionContextArgs(orderItemType, orderByType, filterType, null);
        }

        protected IGraphType GetComplexInputType(Type argType)
        {
            (Type clrType, Type graphType) = Schema.TypeMappings.LastOrDefault(instance => instance.clrType == argType);
            if (clrType != null || graphType != null)
            {
                var additionalInstance = Schema.AdditionalTypeInstances.LastOrDefault(instance => instance.GetType() == graphType);
                if (additionalInstance != null)
                    return additionalInstance;
            }
            var type = Schema.GetMappingInputType(argType);
            return (IGraphType)Schema.GetRequiredService(type);
        }

        protected IGraphType GetComplexOutputType(Type argType)
        {
            return Schema.GetMappingType(argType, false);
        }

        protected IGraphType GetReturnGqlType(Type type, MethodInfo methodForErrorInfo)
        {
            // Tries three sources in order: a scalar mapping, the final interface graph type of a
            // matching entity, then a complex output mapping. For a type that is not an entity,
            // GetEntity gives null and GetFinalInterfaceGraphType then returns null too.
            var scalar = GetScalarReturnGT(type);
            var entity = GetEntity(type);
            var returnType = scalar ?? GetFinalInterfaceGraphType(entity) ?? GetComplexOutputType(type);
            if (returnType == null)
                throw new CustomCodeException(Resources.CustomMethodOutputTypeNotSupported.F(type, methodForErrorInfo.DeclaringType.Name, methodForErrorInfo.Name));
            return returnType;
        }
        protected void AddFieldIfNotExists(FieldType field, MethodApiInfo apiInfo)
        {
            // Only BrirariaFieldType fields are compared, because their ApiInfo names both
            // conflicting methods in the error. A field of the same name but of another FieldType
            // class is not detected here.
            var alreadyAdded = BaseGraphType.Fields.OfType<BrirariaFieldType>().FirstOrDefault(x => x.Name == field.Name);
            if (alreadyAdded != null)
            {
                throw new InvalidOperationException(Resources.RegistrationDuplicateCustomMethod.F(alreadyAdded.ApiInfo.Method.DeclaringType.FullName, alreadyAdded.ApiInfo.Method, apiInfo.Method.DeclaringType.FullName, apiInfo.Method));
            }
            BaseGraphType.AddField(field);
        }
        public void AddField(MethodApiInfo apiInfo)
        {
            // Batching is decided from apiInfo before the return type is examined. A void method
            // and a method returning non-generic Task both go to the void hook.
            if (apiInfo.IsBatching)
            {
                AddBatchingField(apiInfo);
                return;
            }
            Type returnType = apiInfo.Method.ReturnType;
            if (returnType == typeof(void) || returnType == typeof(Task))
            {
                AddVoidMethod(apiInfo);
                return;
            }

            TypeInfo returnTypeInfo = returnType?.GetTypeInfo();
            // Looks for the non-generic IQueryable among the implemented interfaces. For a return
            // type of IQueryable<IOrder>, the entity type passed on is IOrder.
            var queryable = returnTypeInfo.ImplementedInterfaces.FirstOrDefault(im => im == typeof(IQueryable))?.GetTypeInfo();
            // Non-generic Task was already handled above, so this holds T for a Task<T>.
            var returnTaskType = typeof(Task).IsAssignableFrom(returnType) ? returnType.GenericTypeArguments.FirstOrDefault()?.GetTypeInfo() : null;

            /* if queryable pass entityType as Generic argument to method "AddQueryableMethodTyped" */
            if (queryable != null)
            {
                AddQueryableMethod(apiInfo, returnTypeInfo.GenericTypeArguments.FirstOrDefault());
                return;
            }

            Type enumerableEntityType = EnumerableEntityType(returnTypeInfo);
            if (enumerableEntityType != null)
            {
                AddIEnumerableMethod(apiInfo, enumerableEntityType);
                return;
            }

            // For Task<T>, a queryable is checked before an entity sequence, in the same order as
            // for unwrapped return types. Anything else is handled as a general method with T as
            // the type.
            if (returnTaskType != null)
            {
                var returnTaskWQueryableType = returnTaskType.ImplementedInterfaces.FirstOrDefault(im => im == typeof(IQueryable));
                // For Task<List<IOrder>>, with IOrder a registered entity interface, this gives
                // IOrder. For Task<int> both checks fail, and int goes to the general hook.
                var returnTaskEnumerableEntityType = EnumerableEntityType(returnTaskType);
                if (returnTaskWQueryableType != null)
                {
                    AddQueryableMethod(apiInfo, returnTaskType.GenericTypeArguments.FirstOrDefault());
                    return;
                }

                if (returnTaskEnumerableEntityType != null)
                {
                    AddIEnumerableMethod(apiInfo, returnTaskEnumerableEntityType);
                    return;
                }

                AddGeneralMethod(apiInfo, returnTaskType);
                return;
            }

            // Any other return type, such as int or a class that is not an entity sequence, is
            // passed unchanged as the general hook's type argument.
            AddGeneralMethod(apiInfo, returnType);
        }

        protected IInterfaceGraphType GetFinalInterfaceGraphType(IGqlInterfacedTypePartAdapter entity)
        {
            // An API query adapter is replaced by the entity adapter it wraps. The interface graph
            // type is then matched by GqlFinalInterfaceName, and the result is null when entity is
            // null or no name matches.
            var entityAdapter = (entity is GqlApiQueryAdapter apiQuery) ? apiQuery.GqlEntityAdapter : entity;
            if (entityAdapter == null)
                return null;
            return Schema.AdditionalTypeInstances.OfType<IInterfaceGraphType>().FirstOrDefault(g => g.Name == entityAdapter.GqlFinalInterfaceName);
        }

    }
}
