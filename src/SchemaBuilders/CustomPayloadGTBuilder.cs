/*
 * Exposes custom methods on an entity's create, update and delete payload types, nesting them
 * under an object field called "customData". The entity is found from the method's mutation
 * payload parameter. Matching payload types are looked up among Schema.AdditionalTypeInstances, so
 * they must already be registered when a method is added; otherwise the method's field is attached
 * nowhere. Only methods returning a single object are handled; every other method kind throws
 * NotSupportedException.
 */
using Briraria.Platform.GraphQL.Services.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Types;
using GraphQL.Utilities;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.CustomResolving;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Mutations;

using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Types.AutoTypes;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    /// <summary>
    /// This builder adds the fields of custom methods to the custom data field of the create, update and delete
    /// payloads of an entity.
    /// </summary>
    public class CustomPayloadGTBuilder : CustomGTBuilder
    {
        #region constructor

        public CustomPayloadGTBuilder(
         BrirariaSchema schema,
         List<GqlEntityAdapter> allEntities,
         Assembly resolversAssembly
        ) : base(schema, allEntities, resolversAssembly)
        {
        }

        #endregion

        #region custom method

        /// <summary>
        /// The nested type's name comes from the payload's name plus this constant: a payload
        /// "XPayload" gets a nested type "XPayloadCustomData".
        /// </summary>
        private const string CustomDataFieldName = "customData";

        /// <summary>
        /// One FieldType is built per method, and that same instance is added to the custom data
        /// type of each matching payload.
        /// </summary>
        protected override void AddGeneralMethodTyped<T>(MethodApiInfo apiInfo)
        {
            FieldType fieldType = new FieldType()
            {
                Name = apiInfo.FieldName,
                Description = apiInfo.Description,
                ResolvedType = GetReturnGqlType(typeof(T), apiInfo.Method),
                Resolver = new FuncFieldResolver<object>(async resolveFieldContext =>
                {
                    // The second ResolverArgs argument is passed as null; the value is resolved
                    // against the payload source that the customData field passes down.
                    object res = await CustomPayloadResolver.ResolveObjectAsync<T>(new ResolverArgs(resolveFieldContext, null), apiInfo);
                    return res;
                })
            };

            // First throws if the method has no mutation payload parameter. The payload's first
            // generic argument is the entity CLR type, which is looked up with false.
            ParameterInfo payloadParam = apiInfo.Method.GetParameters().First(MethodArgument.IsMutationPayloadType);
            Type payloadType = payloadParam.ParameterType.GenericTypeArguments[0];
            GqlEntityAdapter gqlEntity = GetEntity(payloadType, false);

            // make custom method fields available within payload field in custom payloads
            foreach (ObjectGraphType ogt in
                Schema.AdditionalTypeInstances.Where(graphType => graphType.Name == GqlRules.CreateEntityPayloadTypeName(gqlEntity) ||
                    graphType.Name == GqlRules.UpdateEntityPayloadTypeName(gqlEntity) ||
                    graphType.Name == GqlRules.DeleteEntityPayloadTypeName(gqlEntity)
                ).OfType<ObjectGraphType>())
            {
                // Reusing an existing customData field lets later methods join the same nested
                // type. SingleOrDefault throws if a payload already has two fields with this name.
                FieldType fieldTypeCustomData = ogt.Fields.SingleOrDefault(f => f.Name == CustomDataFieldName);
                if (fieldTypeCustomData == null)
                {
                    // SourceFieldResolver hands the parent payload object down, so the nested
                    // custom fields resolve against the payload itself.
                    fieldTypeCustomData = new FieldType()
                    {
                        Name = CustomDataFieldName,
                        ResolvedType = new ObjectGraphType() { Name = ogt.Name + CustomDataFieldName.ToFirstLetterUpperCase() },
                        Resolver = SourceFieldResolver.Instance
                    };
                    ogt.AddField(fieldTypeCustomData);
                }

                (fieldTypeCustomData.ResolvedType as ObjectGraphType)?.AddField(fieldType);
            }
        }

        /// <summary>
        /// Void, queryable, enumerable and batching methods have no form inside payloads, so all of
        /// them are rejected.
        /// </summary>
        protected override void AddVoidMethod(MethodApiInfo apiInfo)
        {
            throw new NotSupportedException();
        }

        protected override void AddQueryableMethodTyped<TEntity>(MethodApiInfo apiInfo)
        {
            throw new NotSupportedException();
        }

        protected override void AddEnumerableMethodTyped<TEntity>(MethodApiInfo apiInfo)
        {
            throw new NotSupportedException();
        }

        protected override void AddBatchingField(MethodApiInfo apiInfo)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
