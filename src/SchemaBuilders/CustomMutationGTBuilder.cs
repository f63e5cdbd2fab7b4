/*
 * Builds one root mutation field for each custom method, splitting the work by what the method
 * returns. Each field gets a single non-null input argument, generated from the method's one
 * non-technical parameter. Its result is a newly registered non-null payload object that
 * implements the shared mutation payload interface. For methods that return data, the payload also
 * gets a data field holding the return type; queryable and enumerable returns use a list of the
 * entity's final interface type. Resolvers come from CustomMutationResolvers, fields go in through
 * AddFieldIfNotExists, and batching methods are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GraphQL.Resolvers;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.CustomResolving;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Types.AutoTypes;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
	/// <summary>
	/// This builder should create a strongly-typed GraphQL schema for customized actions that originated from BrirariaMutationLogic
	/// (custom mutations). 
	/// </summary>
	public class CustomMutationGTBuilder : CustomGTBuilder
	{
		#region properties

		/// <summary>
		/// Mutation root graph type of the schema.
		/// </summary>
		public IObjectGraphType MutationGT => Schema.Mutation;

		/// <summary>
		/// Root graph type ( for the CompositeModelSchemaBuilder may be QueryGT and for the CompositeMutationSchemaBuilder - MutationGT).
		/// </summary>
		protected override IObjectGraphType BaseGraphType => MutationGT;

		/// <summary>
		/// IMutationPayload interface graph type instance (created in other class).
		/// </summary>
		public InterfaceGraphType IMutationPayload { get; set; }

		#endregion

		/// <summary>
		/// The payload interface is stored without a check here; a null value only fails later,
		/// when CreatePayloadGT runs for the first method.
		/// </summary>
		public CustomMutationGTBuilder(BrirariaSchema schema, List<GqlEntityAdapter> allEntities, InterfaceGraphType iMutationPayload, Assembly resolversAssembly)
			: base(schema, allEntities, resolversAssembly)
		{
			IMutationPayload = iMutationPayload;
		}

		#region IGraphType creation

		/// <summary>
		/// Technical parameters are dropped first. If none remain, the base MutationArgument type
		/// is used; a single remaining parameter must implement IMutationArgument; two or more
		/// throw. As a side effect, the chosen CLR type is stored on
		/// apiInfo.MutationMappingArgType.
		/// </summary>
		private IGraphType CreateArgumentGT(MethodApiInfo apiInfo)
		{
			MethodInfo mi = apiInfo.Method;

			// create argument object graph type - MutationArgument or some inheritor of it
			ParameterInfo[] methodArgs = mi.GetParameters();
			// exclude all specially processed arguments
			methodArgs = methodArgs.Where(p => !MethodArgument.IsTechnical(p)).ToArray();
			Type argType;
			// Parameterless methods still get an argument, so every custom mutation field has
			// exactly one input.
			if (methodArgs.Length == 0)
			{
				argType = typeof(MutationArgument);
			}
			else if (methodArgs.Length == 1)
			{
				ParameterInfo arg = methodArgs.First();
				if (typeof(IMutationArgument).IsAssignableFrom(arg.ParameterType))
					argType = arg.ParameterType;
				else
				{
					throw new CustomCodeException(string.Format(Resources.CustomMutationMethodArgumentShouldImplement, mi.Name, 
						nameof(IMutationArgument)));
				}
			}
			else
			{
				throw new CustomCodeException(string.Format(Resources.CustomMutationMethodLogicalArgsCount, mi.Name,
					nameof(IMutationArgument)));
			}

			// The generic AutoInput is built by reflection because argType is only known at run
			// time. Renaming it per field keeps names distinct even when several methods share
			// MutationArgument: a field "doThing" gives "DoThingInput".
			IGraphType argIGT = (IGraphType)Activator.CreateInstance(typeof(AutoInput<>).MakeGenericType(argType));
			argIGT.Name = apiInfo.FieldName.ToFirstLetterUpperCase() + "Input";
			NonNullGraphType argNNGT = new NonNullGraphType(argIGT);

			apiInfo.MutationMappingArgType = argType;

			return argNNGT;
		}

		/// <summary>
		/// Field "doThing" gives a type named by ToFLUC plus "Payload", with the interface fields
		/// always added. IsTypeOf returning true makes this type accept any source object when the
		/// interface is resolved.
		/// </summary>
		private IGraphType CreatePayloadGT(MethodApiInfo apiInfo, IGraphType dataGT = null)
		{
			// create payload object graph type
			ObjectGraphType payloadOGT = new ObjectGraphType();
			payloadOGT.Name = apiInfo.FieldName.ToFLUC() + "Payload";
			payloadOGT.Description = Resources.Payload.F(apiInfo.FieldName);
			payloadOGT.IsTypeOf = x => true;

			MutationGTTypesBuilder.AddIMutationPayloadFields(payloadOGT);

			// Void methods pass no dataGT, so their payload carries only the interface fields.
			if (dataGT != null)
			{
				payloadOGT.AddField(dataGT, GqlFieldNames.MutationPayload_DataProperty);
			}

			// This check runs after the fields have been added, so a missing interface aborts a
			// payload that is already partly built.
			if(IMutationPayload == null)
			{
				throw new CodeException(Resources.PayloadInterfaceNotSet);
			}

			payloadOGT.AddResolvedInterface(IMutationPayload);

			// add to schema
			Schema.RegisterType(payloadOGT);

			// The non-null wrapper means clients can rely on the payload being present.
			NonNullGraphType payloadNNGT = new NonNullGraphType(payloadOGT);

			return payloadNNGT;
		}

		#endregion

		#region GraphQL model creation

		/// <summary>
		/// The argument is always named GqlFieldNames.MutationArgument, so every custom mutation is
		/// called with the same argument name.
		/// </summary>
		private void AddArguments(MethodApiInfo apiInfo, List<QueryArgument> arguments)
		{
			// mutation type arguments
			IGraphType mutationArgTypeNN = CreateArgumentGT(apiInfo);

			// - MutationArgument
			QueryArgument queryArgumentSrc = new QueryArgument(mutationArgTypeNN) { Name = GqlFieldNames.MutationArgument };
			arguments.Add(queryArgumentSrc);
		}

		/// <summary>
		/// Only the name, the argument and the description are set; each Add* method must then
		/// assign ResolvedType and Resolver.
		/// </summary>
		private FieldType CreateField(MethodApiInfo apiInfo)
		{
			BrirariaFieldType fieldType = new BrirariaFieldType(apiInfo) { Name = apiInfo.FieldName };
			List<QueryArgument> arguments = new List<QueryArgument>();

			AddArguments(apiInfo, arguments);

			fieldType.Arguments = new QueryArguments(arguments);
			fieldType.Description = apiInfo.Description;

			return fieldType;
		}

		/// <summary>
		/// Appends "Pg" or "Cr" to the field name and adds paged or cursored connection arguments
		/// after the mutation argument.
		/// </summary>
		private FieldType CreateQueryableField(MethodApiInfo apiInfo, GqlEntityAdapter returnEntity, ConnectionTypeEnum connectionType)
		{
			FieldType fieldType = new FieldType();

			string connTypeName = connectionType == ConnectionTypeEnum.Paged ? "Pg" : "Cr";
			fieldType.Name = apiInfo.FieldName + connTypeName;

			// arguments
			List<QueryArgument> arguments = new List<QueryArgument>();
			AddArguments(apiInfo, arguments);
			if (connectionType == ConnectionTypeEnum.Paged)
				ConnectionArgumentsBuilder.AddPagedArguments(arguments, returnEntity, ResolversAssembly);
			else
				ConnectionArgumentsBuilder.AddCursoredArguments(arguments, returnEntity, ResolversAssembly);

			fieldType.Arguments = new QueryArguments(arguments);

			fieldType.Description = apiInfo.Description;
			// A description "Does X" becomes "Does X. " followed by the connection text; an empty
			// description gets only the connection text.
			if (fieldType.Description.HasValue())
			{
				if (!fieldType.Description.EndsWith("."))
					fieldType.Description += ".";
				fieldType.Description += " ";
			}

			if(connectionType == ConnectionTypeEnum.Paged)
				fieldType.Description += Resources.ConnectionPagedFieldOnCustomQuery;
			else
				fieldType.Description += Resources.ConnectionCursoredFieldOnCustomQuery;

			return fieldType;
		}

		#endregion

		#region custom method

		/// <summary>
		/// Void methods return a payload with no data field, resolved by the void resolver.
		/// </summary>
		protected override void AddVoidMethod(MethodApiInfo apiInfo)
		{
			FieldType fieldType = CreateField(apiInfo);
			fieldType.ResolvedType = CreatePayloadGT(apiInfo);
			fieldType.Resolver = CustomMutationResolvers.CreateResolverToReturnVoid(apiInfo);
			AddFieldIfNotExists(fieldType, apiInfo);
		}

		/// <summary>
		/// GetReturnGqlType maps TEntity together with the method to the type of the payload's data
		/// field.
		/// </summary>
		protected override void AddGeneralMethodTyped<TEntity>(MethodApiInfo apiInfo)
		{
			FieldType fieldType = CreateField(apiInfo);
			IGraphType returnGT = GetReturnGqlType(typeof(TEntity), apiInfo.Method);
			fieldType.ResolvedType = CreatePayloadGT(apiInfo, returnGT);
			fieldType.Resolver = CustomMutationResolvers.CreateResolverToReturnObject<TEntity>(apiInfo);
			AddFieldIfNotExists(fieldType, apiInfo);
		}

		/// <summary>
		/// The entity is looked up with true, and the data field is a list of its final interface
		/// graph type.
		/// </summary>
		protected override void AddQueryableMethodTyped<TEntity>(MethodApiInfo apiInfo)
		{
			GqlEntityAdapter returnEntity = GetEntity(typeof(TEntity), true);
			IGraphType returnGT = new ListGraphType(GetFinalInterfaceGraphType(returnEntity));

			FieldType fieldType = CreateField(apiInfo);
			fieldType.ResolvedType = CreatePayloadGT(apiInfo, returnGT);
			fieldType.Resolver = CustomMutationResolvers.CreateResolverToReturnList<TEntity>(apiInfo);

			AddFieldIfNotExists(fieldType, apiInfo);
		}

		/// <summary>
		/// This builds the same list data type as the queryable case; only the resolver differs,
		/// using the simple-list variant.
		/// </summary>
		protected override void AddEnumerableMethodTyped<TEntity>(MethodApiInfo apiInfo)
		{
			GqlEntityAdapter returnEntity = GetEntity(typeof(TEntity), true);
			IGraphType returnGT = new ListGraphType(GetFinalInterfaceGraphType(returnEntity));

			FieldType fieldType = CreateField(apiInfo);
			fieldType.ResolvedType = CreatePayloadGT(apiInfo, returnGT);
			fieldType.Resolver = CustomMutationResolvers.CreateResolverToReturnSimpleList<TEntity>(apiInfo);

			AddFieldIfNotExists(fieldType, apiInfo);
		}

		/// <summary>
		/// Custom mutations cannot be batched, so a batching method stops the schema build with
		/// BuildSchemaException.
		/// </summary>
		protected override void AddBatchingField(MethodApiInfo apiInfo)
		{
			throw new BuildSchemaException(string.Format(Resources.CustomMutationMethodCannotBeBatching, apiInfo.Method.Name));
		}

		#endregion
	}
}
