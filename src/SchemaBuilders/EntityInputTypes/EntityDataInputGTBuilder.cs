using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Types;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;
using GraphQL.Builders;
using GraphQL.Types;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using HbmExtensions = Briraria.Platform.GraphQL.Extensions.HbmExtensions;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders.EntityInputTypes
{
	/// <summary>
	/// Билдер описателя формата данных входящих ключей
	/// </summary>
	public abstract class EntityDataInputGTBuilder : BaseGTBuilder
	{
		/// <summary>
		/// Имя типа-торта ввода
		/// </summary>
		protected abstract Func<GqlTypeWithPropertiesAdapter, string> GetDataInputGTName { get; }


		/// <summary>
		/// Генерировать тип даже если у класса нет PK
		/// </summary>
		protected abstract Func<GqlTypeWithPropertiesAdapter, bool> GenerateIfNoPK { get; }

		/// <summary>
		/// Получение результирующего GT
		/// </summary>
		protected abstract Func<GqlTypeWithPropertiesAdapter, InputObjectGraphType?> GetResultGTFunction { get; }

		/// <summary>
		/// Установка результирующего GT
		/// </summary>
		protected abstract Action<GqlTypeWithPropertiesAdapter, InputObjectGraphType> SetResultGTFunction { get; }

		/// <summary>
		/// Обеспечить существование InputType для контейнера данных сущности
		/// </summary>
		[Obsolete("Свойство устарело. Используйте Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType> EnsureDataContainerGqlInputTypeFunction")]
		protected abstract Func<GqlEntityAdapter, EntityBasePropertyInfo, InputObjectGraphType?>
			EnsureDataContainerInputTypeFunction { get; }

		/// <summary>
		/// Обеспечить существование InputType для полиморфного контейнера данных
		/// </summary>
		[Obsolete("Свойство устарело. Используйте Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType> EnsurePolymorphicDataContainerGqlInputTypeFunction")]
		protected abstract Func<EntityManyToAnyInfo, InputObjectGraphType?>
			EnsurePolymorphicDataContainerInputTypeFunction { get; }

		/// <summary>
		/// Получить описание типа
		/// </summary>
		protected abstract Func<GqlTypeWithPropertiesAdapter, string> GetTypeDescription { get; }

		/// <summary>
		/// Укзывает, если нужно всем свойствам принудить опциональными. 
		/// <para>Например, это нужно для обновления, если не все свойства описаны в проекции резульата, 
		/// то неможно обновить запис</para>
		/// </summary>
		protected abstract Func<GqlTypeWithPropertiesAdapter, bool> MakePropertiesNullable { get; }


		/// <summary>
		/// Укзывает, если нужно запросить PK как не пустой
		/// </summary>
		protected abstract bool MakePKNotNull { get; }


		/// <summary>
		/// Определить, делать ли свойство доступным в форматы данных входа
		/// </summary>
		[Obsolete("Мутод устарел. Используйте AvailableProperty(IGqlBasePropertyAdapter<EntityBasePropertyInfo>)")]
		protected abstract bool AvailableProperty(EntityBasePropertyInfo basePropertyInfo);

		/// <summary>
		/// Определить, делать ли свойство доступным в форматы данных входа
		/// </summary>
		protected abstract bool AvailableProperty(IGqlBasePropertyAdapter<EntityBasePropertyInfo> basePropertyInfo);

		/// <summary>
		/// Обеспечить существование InputGT для контейнера данных сущности
		/// </summary>
		protected abstract Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType?> 
			EnsureDataContainerGqlInputTypeFunction { get; }

		/// <summary>
		/// Обеспечить существование InputGT для полиморфного контейнера данных
		/// </summary>
		protected abstract Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType?>
			EnsurePolymorphicDataContainerGqlInputTypeFunction { get; }


		/// <summary>
		/// Создание билдера описателя формата данных входящих ключей
		/// </summary>
		public EntityDataInputGTBuilder(BaseGTBuilderArgs args) : base(args)
		{

		}

		/// <summary>
		/// Resolves the linked entity and builds its own input type first, so the container type
		/// built from it can refer to a type that already exists.
		/// </summary>
		private GqlEntityAdapter GetEntityWithEnsuredType(string entityName, string @namespace)
		{
			var entity = GetRequiredEntity(entityName, @namespace);
			EnsureType(entity);
			return entity;
		}

		/// <summary>
		/// Добавить дополнительные поля к типу ввода
		/// </summary>
		protected virtual void AddAdditionalFields(InputObjectGraphType resultType)
		{
			//ничего не делаем
		}

		/// <summary>
		/// Dispatches on the concrete adapter kind; only entities and components are handled,
		/// anything else throws, and a null type throws with a null message.
		/// </summary>
		protected T Get<T>(GqlTypeWithPropertiesAdapter type, Func<GqlEntityAdapter, T> entityFunc, Func<GqlComponentClassAdapter, T> componentFunc)
		{
			if (type is GqlEntityAdapter entityAdapter)
			{
				return entityFunc(entityAdapter);
			}
			else if (type is GqlComponentClassAdapter componentAdapter)
			{
				return componentFunc(componentAdapter);
			}
			else
			{
				throw new NotImplementedException(type?.GetType().Name);
			}
		}        
		/// <summary>
		/// Same dispatch as Get, for callers that return nothing; entities and components only.
		/// </summary>
		protected void Run(GqlTypeWithPropertiesAdapter type, Action<GqlEntityAdapter> entityAction, Action<GqlComponentClassAdapter> componentAction)
		{
			if (type is GqlEntityAdapter entityAdapter)
			{
				entityAction(entityAdapter);
			}
			else if (type is GqlComponentClassAdapter componentAdapter)
			{
				componentAction(componentAdapter);
			}
			else
			{
				throw new NotImplementedException(type?.GetType().Name);
			}
		}
		/// <summary>
		/// Обеспечить существование типа для GT
		/// </summary>
		public void EnsureType(GqlTypeWithPropertiesAdapter type)
		{
			// A type already built for this adapter is reused, which keeps each input type
			// registered once.
			if (GetResultGTFunction(type) != null)
				return;

			// Types without a primary key are skipped unless the subclass asks for them, leaving
			// the result null for callers.
			if (!GenerateIfNoPK(type) && !type.HasPK)
				return;

			var resultType = new BrirariaInputObjectGraphType();
			// The type is stored before its fields are built, so a property that leads back to
			// this type, directly or through components and links, finds it at the check above and stops
			// instead of recursing forever.
			SetResultGTFunction(type, resultType);

			resultType.Name = GetDataInputGTName(type);

			resultType.Description = GetTypeDescription(type);

			// Extra fields go in before the key fields and properties, so they come first in the
			// field order.
			AddAdditionalFields(resultType);
			if (type is GqlEntityAdapter entity)
			{
				// When MakePKNotNull is set the key fields get false, otherwise null, which leaves
				// the nullability choice to AddPKFieldsToGT.
				bool? isPKNullable = MakePKNotNull ? false : null;
				AddPKFieldsToGT(entity, resultType, isPKNullable);
			}

			foreach (var property in type
				.GqlAvailableApiPropertiesIncludingBase
				.Where(AvailableProperty))
			{
				switch (property)
				{
					case GqlSimplePropertyAdapter simpleProperty:

						// True forces the field to be optional; null keeps the nullability that
						// comes from the mapping.
						resultType.AddField(simpleProperty, MakePropertiesNullable(type) ? true : null)
							.AddDescription(GetResourceManager(type), type, property);

						break;
					case GqlComponentPropertyAdapter componentProperty:
						{
							var componentClass = componentProperty.ComponentClass.GqlComponentClass.AsGqlComponentClass();
							// The component type must exist before it is read back as the field
							// type on the next line.
							EnsureType(componentClass);

							var componentGT = GetResultGTFunction(componentClass);
							resultType.AddField(componentGT, componentProperty)
							.AddDescription(GetResourceManager(type), type, componentProperty);
							break;
						}
					case GqlHqlQueryPropertyAdapter hqlProperty:
					{
						// Links to entities that take no part in mutations get no input field at
						// all.
						if (!hqlProperty.LinkedEntity.ParticipatesInMutations)
							continue;

						var containerEntity = GetEntityWithEnsuredType(hqlProperty.LinkedClass, hqlProperty.Namespace);

						var containerGT = EnsureDataContainerGqlInputTypeFunction(containerEntity, hqlProperty);

						// A null container means the subclass chose not to expose this link, so
						// the field is left out.
						if (containerGT == null)
							continue;

						if (hqlProperty.SingleRow)
						{
							var field = resultType.AddField(containerGT, property);
							field.AddDescription(GetResourceManager(type), type, property, containerEntity);
							field.Description += $" {containerGT.Description}";
						}
						else
						{
							// A multi-row query becomes a list of non-null items, so the list
							// itself may be omitted but may not hold nulls.
							var listGT = new ListGraphType(new NonNullGraphType(containerGT));

							resultType
								.AddField(listGT, property.Name)
								.AddDescription(GetResourceManager(type), type, property);

						}
						break;
					}
					case GqlSetPropertyAdapter setProperty:
					{
						var set = setProperty.Set;

						// Only one-to-many and many-to-many sets get an input field; other set
						// item kinds are skipped.
						if(set.Item is not ( HbmOneToMany or HbmManyToMany ) || !setProperty.LinkedEntity.ParticipatesInMutations)
							continue;

						var itemClassName = HbmExtensions.GetHbmSetItemClass(set);

						var itemEntity = GetEntityWithEnsuredType(itemClassName, setProperty.Namespace);

						var containerGT = EnsureDataContainerGqlInputTypeFunction(itemEntity, setProperty);

						if (containerGT == null)
							continue;

						// Same list shape as multi-row queries: optional list of non-null
						// containers.
						var listGT = new ListGraphType(new NonNullGraphType(containerGT));

						resultType
							.AddField(listGT, property.Name)
							.AddDescription(GetResourceManager(type), type, property);

						break;
					}
					case GqlManyToOnePropertyAdapter manyToOneProperty:
					{
						if (!manyToOneProperty.LinkedEntity.ParticipatesInMutations)
							continue;

						var mtoEntity = GetEntityWithEnsuredType(manyToOneProperty.Mto.Class, manyToOneProperty.Namespace);
						var containerGT = EnsureDataContainerGqlInputTypeFunction(mtoEntity, manyToOneProperty);

						if (containerGT == null)
							continue;

						var field = resultType.AddField(containerGT, property);

						// The foreign key column names are passed only to the field description.
						var keyProperties = manyToOneProperty.FKProperties.Select(prop => prop.Name).ToList();

						field.AddDescription(GetResourceManager(type), type, property, mtoEntity, keyProperties);
						//дополнительный текст можно исключить
						field.Description += $" {containerGT.Description}";
						break;
					}
					case GqlManyToAnyPropertyAdapter manyToAnyProperty: //поліморфные M:A свойства
					{
						// A polymorphic link with no target that supports mutations is left out.
						if (!manyToAnyProperty.LinkedEntitiesWithMutationSupport.Any())
							continue;

						// Targets are deduplicated and sorted so the description lists them in a
						// stable order.
						var linkedEntities = manyToAnyProperty
							.LinkedEntitiesWithMutationSupport
							.AsGqlEntities()
							.SortedDistinct()
							.ToList();

						// The result is used without a null check, so the subclass must always
						// return a type here.
						var containerGT = EnsurePolymorphicDataContainerGqlInputTypeFunction(manyToAnyProperty);

						var field = resultType.AddField(containerGT, property);

						var keyProperties = new List<string> { manyToAnyProperty.FKProperty.Name };
						field.AddDescription(GetResourceManager(type), type, property, linkedEntities, keyProperties);
						//дополнительный текст можно исключить
						field.Description += $" {containerGT.Description}";

						break;
					}
					case GqlOneToOnePropertyAdapter oneToOneProperty:
					{
						// Unlike the other links, one-to-one does not check whether the target
						// takes part in mutations.
						var oneToOneEntity = GetEntityWithEnsuredType(oneToOneProperty.Oto.Class, oneToOneProperty.Namespace);
						var containerGT = EnsureDataContainerGqlInputTypeFunction(oneToOneEntity, oneToOneProperty);

						if (containerGT != null)
						{
							var field = resultType.AddField(containerGT, oneToOneProperty);
							// With no used key the key list is null and the description is built
							// without key names.
							var keyProperties = oneToOneProperty.UsedKey?.Properties.Select(p => p.Name).ToList();
							field.AddDescription(GetResourceManager(type), type, property, oneToOneEntity, keyProperties);
							//дополнительный текст можно исключить
							field.Description += $" {containerGT.Description}";
						}

						break;
					}
				}
			}
			// Registration happens only after every field is added; recursive calls register their
			// own types earlier.
			Schema.RegisterType(resultType);
		}
	}
}
