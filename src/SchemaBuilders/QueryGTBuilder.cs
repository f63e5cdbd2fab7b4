/*
 * Builds the schema's root query type and adds to it, per entity, a list field, a connection field
 * and a field that fetches one entity by primary key. The constructor either reuses the schema's
 * existing query type or creates one named "_Query" and installs it. Each Add method then builds a
 * FieldType, gathers its custom arguments and attaches them. It then looks up a resolver method on
 * a type found in ResolversAssembly and appends the field to QueryGT.
 */
using System.Collections.Generic;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Properties;
using GraphQL.Resolvers;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Common;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    public class QueryGTBuilder : BaseGTBuilder
    {
        /// <summary>
        /// Root query type that every Add method appends to; after construction it is the same
        /// object as Schema.Query.
        /// </summary>
        public IObjectGraphType QueryGT { get; private set; }


        public QueryGTBuilder(BaseGTBuilderArgs args)
            : base(args)
        {
            // Reusing an existing root keeps fields already on it; creating a new one here would
            // replace Schema.Query and drop them.
            if (Schema.Query != null)
            {
                QueryGT = Schema.Query;
                return;
            }

            QueryGT = new ObjectGraphType() { Name = "_Query" };

            Schema.Query = QueryGT;
        }

        /// <summary>
        /// Binds the lookup of custom arguments to the root name "_Query", the same name given to a
        /// newly created root.
        /// </summary>
        private List<CustomArgumentInfo> GetCustomArgumentForField(FieldType field)
            => GetCustomArgumentForField(field, "_Query");
        
        
        public void AddGetEntitiesMethod(IGqlEntityTypeAdapter entity)
        {
            var getEntities = new FieldType()
            {
                ResolvedType = new ListGraphType(new NonNullGraphType(GetFinalInterfaceGT(entity))),
                Name = GqlFieldNames.GetEntities(entity)
            };

            var customArgumentsInfo = GetCustomArgumentForField(getEntities);

            // For API query adapters, the adapter's own declared arguments are merged into the
            // same list, so they are both added to the field and handed to the resolver.
            if (entity is GqlApiQueryAdapter apiQueryAdapter)
            {
                AddCustomQueryArgs(customArgumentsInfo, apiQueryAdapter.Name, apiQueryAdapter.Arguments);
            }

            AddCustomArgumentsToField(customArgumentsInfo, getEntities);


            getEntities.Description = Resources.GetsList.F(GetFinalInterfaceGT(entity).Name);

            // List and connection fields both resolve through the entity's "_EntityListResolvers"
            // type and differ only in the method name used.
            var resolverType = GetResolverType(entity, "_EntityListResolvers", ResolversAssembly);

            var resolveMethodName = CSMethodNames.ResolveEntities(entity.RawTypeWithProperties);

            getEntities.Resolver = GetResolver(resolverType, resolveMethodName, customArgumentsInfo);

            QueryGT.AddField(getEntities);
        }

        public void AddGetEntitiesConnectionMethod(IGqlEntityTypeAdapter entity, ConnectionTypeEnum connectionType)
        {
            var getEntitiesConnection = CreateConnectionFieldTemplate(entity, connectionType);
            getEntitiesConnection.Name = GqlFieldNames.GetEntitiesConnection(entity, connectionType);

            var customArgumentsInfo = GetCustomArgumentForField(getEntitiesConnection);
            
            if (entity is GqlApiQueryAdapter apiQueryAdapter)
            {
                AddCustomQueryArgs(customArgumentsInfo, apiQueryAdapter.Name, apiQueryAdapter.Arguments);
            }
            
            AddCustomArgumentsToField(customArgumentsInfo, getEntitiesConnection);
            
            var resolverType = GetResolverType(entity, "_EntityListResolvers", ResolversAssembly);

            var resolveMethodName = CSMethodNames.ResolveEntitiesConnection(entity.RawTypeWithProperties);

            // Unlike the list field, the connection resolver also receives the connection type
            // chosen by the caller.
            getEntitiesConnection.Resolver = GetConnectionResolver(resolverType,
                resolveMethodName, connectionType, customArgumentsInfo);

            QueryGT.AddField(getEntitiesConnection);
        }

        public void AddGetEntityByPKMethod(GqlEntityAdapter entity)
        {
            // Entities without a primary key get no by-key field at all.
            if (!entity.HasPK)
            {
                return;
            }

            var getEntityByPK = new FieldType
            {
                ResolvedType = GetFinalInterfaceGT(entity),
                Name = GqlFieldNames.GetEntityByPK(entity)
            };

            // With HasPK true but no key properties, the field is still added, but without
            // description, arguments or resolver.
            if (entity.GqlPK.Properties.Count > 0)
            {
                // The description lists key names joined by ", ", e.g. properties Id and Version
                // give "Id, Version".
                getEntityByPK.Description = Resources.GetsEntityByPK.F(getEntityByPK.ResolvedType?.Name,
                    string.Join(", ", entity.GqlPK.Properties.Select(property => property.Name)));

                var arguments = new List<QueryArgument>();

                foreach (IGqlSimplePropertyAdapter<EntitySimplePropertyInfo> property in entity.GqlPK.Properties)
                {
                    // Each key property becomes one argument, in key order, typed by
                    // ToGqlType(true) and named by ToFLLC.
                    var argument = new QueryArgument(property.ToGqlType(true)) { Name = property.Name.ToFLLC() };
                    arguments.Add(argument);
                }

                // Key arguments are set on the field before the custom arguments are attached to
                // it.
                getEntityByPK.Arguments = new QueryArguments(arguments);

                var customArgumentsInfo = GetCustomArgumentForField(getEntityByPK);

                AddCustomArgumentsToField(customArgumentsInfo, getEntityByPK);
                
                var resolverType = GetResolverType(entity, "_EntityByPKResolvers", ResolversAssembly);
                // The method name here is derived from entity.Entity, not from
                // RawTypeWithProperties as in the list and connection fields.
                var resolveMethodName = CSMethodNames.ResolveEntityByPK(entity.Entity);

                getEntityByPK.Resolver = GetResolver(resolverType, resolveMethodName, customArgumentsInfo);
            }

            QueryGT.AddField(getEntityByPK);
        }
    }
}
