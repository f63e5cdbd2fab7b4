using System.Collections.Generic;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    public class MutationGTBuilder : BaseGTBuilder
    {
        /// <summary>
        /// This is a reference to the final MutationGT that is created, since the
        /// Schema.Mutation is a singleton per Type (i.e. IObjectGraphType), simplify
        /// access to it so code can be simpler. The static implicit converter in BaseGTBuilder
        /// if usable then, since we already have a reference to the object type.
        /// </summary>
        public IObjectGraphType MutationGT { get; private set; }

        public MutationGTBuilder(BaseGTBuilderArgs args)
            :base(args)
        {
            if (Schema.Mutation != null)
            {
                // An existing mutation root is reused rather than replaced, so fields added by
                // every builder sharing this schema land on the same "_Mutation" object.
                MutationGT = Schema.Mutation;
                return;
            }

            MutationGT = new ObjectGraphType()
            {
                Name = "_Mutation"
            };
            // Registering the new root on the schema here lets any later builder constructed with
            // the same schema find and reuse it instead of creating a second mutation type.
            Schema.Mutation = MutationGT;
        }

        private List<CustomArgumentInfo> GetCustomArgumentForField(FieldType field)
        {
            return GetCustomArgumentForField(field, "_Mutation");
        }

        /// <summary>
        /// Adds a createEntity mutation for the given entity. The createEntity
        /// mutation has a single input that is of the type CreateEntityInput
        /// and returns a CreateEntityPayload.
        /// </summary>
        private void AddCreateEntityField(GqlEntityAdapter entity)
        {
            if (!entity.SupportsRootMutations)
                return;

            var field = new FieldType();

            field.Name = GqlFieldNames.CreateEntity(entity);
            field.Description =
                Resources.Creates.F(GetFinalInterfaceGT(entity).Name);

            // The single input argument is non-null, so a createEntity call without it fails
            // validation before the resolver runs.
            field.Arguments = new QueryArguments(new List<QueryArgument>
            {
                new QueryArgument(
                    new NonNullGraphType(entity.CreateEntityArgumentInputGT)) 
                {
                    Name = GqlFieldNames.MutationArgument
                }
            });

            // Custom arguments are looked up only after the name and the required input argument
            // are set, since the lookup is keyed on this field and the "_Mutation" type name.
            var customArguments = GetCustomArgumentForField(field);
            AddCustomArgumentsToField(customArguments, field);

            // The payload type is fetched by its rule-derived name and wrapped as non-null, so the
            // mutation never declares a null result.
            field.ResolvedType = new NonNullGraphType(
                    GetInputGT(GqlRules.CreateEntityPayloadTypeName(entity)));

            // The same custom argument list added to the field is passed to the resolver, so the
            // arguments the schema exposes and the ones the resolver reads stay in step.
            field.Resolver = MutationResolvers.CreateAddResolver(ResolversAssembly, 
                entity.Entity, customArguments);

            MutationGT.AddField(field);
        }
        
        /// <summary>
        /// Adds an updateEntity mutation for the given entity.
        /// </summary>
        private void AddUpdateEntityField(GqlEntityAdapter entity)
        {
            if (!entity.SupportsRootMutations)
                return;

            var field = new FieldType();

            field.Name = GqlFieldNames.UpdateEntity(entity);
            field.Description =
                Resources.Updates.F(GetFinalInterfaceGT(entity).Name);

            field.Arguments = new QueryArguments(new List<QueryArgument>
            {
                new QueryArgument(
                    new NonNullGraphType(entity.UpdateEntityArgumentInputGT)) 
                {
                    Name = GqlFieldNames.MutationArgument
                }
            });
            
            var customArguments = GetCustomArgumentForField(field);
            AddCustomArgumentsToField(customArguments, field);

            field.ResolvedType = new NonNullGraphType(
                    GetInputGT(GqlRules.UpdateEntityPayloadTypeName(entity)));

            field.Resolver = MutationResolvers.CreateUpdateResolver(ResolversAssembly, 
                entity.Entity, customArguments);

            MutationGT.AddField(field);
        }

        /// <summary>
        /// Adds a deleteEntity mutation for the given entity that returns the deleted
        /// IEntity that qualifies for allowing a GraphQL node reference to load it.
        /// </summary>
        private void AddDeleteEntityField(GqlEntityAdapter entity)
        {
            // An entity must pass both CanDelete in AddAllFields and SupportsRootMutations here
            // before a delete field is added; either flag alone leaves the mutation out.
            if (!entity.SupportsRootMutations)
                return;

            var field = new FieldType();

            field.Name = GqlFieldNames.DeleteEntity(entity);
            field.Description =
                Resources.Deletes.F(GetFinalInterfaceGT(entity).Name);

            field.Arguments = new QueryArguments(new List<QueryArgument>
            {
                new QueryArgument(
                    new NonNullGraphType(entity.DeleteEntityArgumentInputGT)) 
                {
                    Name = GqlFieldNames.MutationArgument
                }
            });
            
            var customArguments = GetCustomArgumentForField(field);
            AddCustomArgumentsToField(customArguments, field);

            field.ResolvedType = new NonNullGraphType(
                    GetInputGT(GqlRules.DeleteEntityPayloadTypeName(entity)));

            field.Resolver = MutationResolvers.CreateDeleteResolver(ResolversAssembly, 
                entity.Entity, customArguments);

            MutationGT.AddField(field);
        }

        /// <summary>
        /// Each operation is gated by its own flag, so an entity can expose any subset of create,
        /// update and delete, including none.
        /// </summary>
        public void AddAllFields(GqlEntityAdapter entity)
        {
            if (entity.CanCreate)
                AddCreateEntityField(entity);

            if (entity.CanUpdate)
                AddUpdateEntityField(entity);

            if (entity.CanDelete)
                AddDeleteEntityField(entity);
        }
    }
}
