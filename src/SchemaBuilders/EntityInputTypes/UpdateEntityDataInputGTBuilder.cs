/*
 * Configures the shared entity-data input builder for update mutations. Entities get no input type
 * without a primary key; their properties are optional, while the key is required. Component types
 * are generated even without a key, and their properties are required. The type name comes from
 * GqlRules, and the result is stored in the adapter's UpdateEntityDataInputGT. Nested
 * data-container types for one-to-many and polymorphic properties come from delegates passed to
 * the constructor, and properties are filtered by their FieldIsUpdating flag.
 */
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;

using GraphQL;
using GraphQL.Types;
using Microsoft.EntityFrameworkCore;

using System;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders.EntityInputTypes
{
    /// <summary>
    /// Построитель ГТ входного объекта для изменения данных объекта. Состав полей:
    ///     Не PK простые свойства
    ///     Не PK свойства enum
    ///     Не PK свойства HBM-типа
    ///     Компонентные классы часть
    ///     Коллекции, как связи OneToMany
    ///     Реляционные свойства со связями ManyToOne "под себя"
    /// </summary>
    public class UpdateEntityDataInputGTBuilder: EntityDataInputGTBuilder
    {
        /// <summary>
        /// Legacy factory for nested input types of a one-to-many property, keyed by raw property
        /// info; only the obsolete constructor sets it.
        /// </summary>
        [Obsolete]
        private Func<GqlEntityAdapter, EntityBasePropertyInfo, InputObjectGraphType> _ensureMutateEntityDataContainerInputType;

        /// <summary>
        /// Legacy factory for polymorphic many-to-any data containers; only the obsolete
        /// constructor sets it, so it is null otherwise.
        /// </summary>
        [Obsolete]
        private Func<EntityManyToAnyInfo, InputObjectGraphType> _ensureMutatePolymorphicEntitiesDataContainerInputType;

        /// <summary>
        /// Factory for one-to-many containers that takes the property's GraphQL adapter instead of
        /// raw info; only the newer constructor sets it.
        /// </summary>
        private Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType> _ensureMutateEntityDataContainerGqlInputType;

        /// <summary>
        /// Adapter-based factory for polymorphic containers; it stays null when the obsolete
        /// constructor was used.
        /// </summary>
        private Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType> _ensureMutatePolymorphicEntitiesDataContainerGqlInputType;

        #region Абстрактные свойства базового класса

        /// <summary>
        /// Нужно ли генерировать объект (для типа без PK)
        /// </summary>
        protected override Func<GqlTypeWithPropertiesAdapter, bool> GenerateIfNoPK => type =>
            Get(type,
                entity => false, 
                component => true );

        /// <summary>
        /// Имя создаваемого типа
        /// </summary>
        protected override Func<GqlTypeWithPropertiesAdapter, string> GetDataInputGTName =>
            type => GqlRules.UpdateEntityDataInputTypeName(type);

        /// <summary>
        /// Геттер результирующего ГТ
        /// </summary>
        protected override Func<GqlTypeWithPropertiesAdapter, InputObjectGraphType> GetResultGTFunction =>
            type => type.UpdateEntityDataInputGT;

        /// <summary>
        /// Сеттер результирующего ГТ
        /// </summary>
        protected override Action<GqlTypeWithPropertiesAdapter, InputObjectGraphType> SetResultGTFunction =>
            (type, graphType) => type.UpdateEntityDataInputGT = graphType;

        /// <summary>
        /// Фабрика входного ГТ для свойства 1:Many
        /// </summary>
        [Obsolete]
        protected override Func<GqlEntityAdapter, EntityBasePropertyInfo, InputObjectGraphType> EnsureDataContainerInputTypeFunction =>
            _ensureMutateEntityDataContainerInputType;

        /// <summary>
        /// Hands the legacy polymorphic factory to the base builder; it returns null when the
        /// builder came from the newer constructor.
        /// </summary>
        [Obsolete]
        protected override Func<EntityManyToAnyInfo, InputObjectGraphType> EnsurePolymorphicDataContainerInputTypeFunction =>
            _ensureMutatePolymorphicEntitiesDataContainerInputType;

        /// <summary>
        /// Returns the adapter-based one-to-many factory, which is null if the builder was made
        /// through the obsolete constructor.
        /// </summary>
        protected override Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType> EnsureDataContainerGqlInputTypeFunction =>
            _ensureMutateEntityDataContainerGqlInputType;

        /// <summary>
        /// Returns the adapter-based polymorphic factory, null under the same condition as the
        /// one-to-many factory.
        /// </summary>
        protected override Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType> EnsurePolymorphicDataContainerGqlInputTypeFunction =>
            _ensureMutatePolymorphicEntitiesDataContainerGqlInputType;

        /// <summary>
        /// Должны ли свойства быть необязательными
        /// </summary>
        protected override Func<GqlTypeWithPropertiesAdapter, bool> MakePropertiesNullable =>
            type => Get(type,
                entity => true,
                component => false);
        /// <summary>
        /// Должно ли свойство PK быть обязательным
        /// </summary>
        protected override bool MakePKNotNull => true;

        /// <summary>
        /// Описание типа
        /// </summary>
        protected override Func<GqlTypeWithPropertiesAdapter, string> GetTypeDescription => type =>
            Get(type,
                     entity => Descriptions.EntityDataForMutation_Description(
                                GetResourceManager(entity), 
                                entity, MutationActionType.Update),
                     component => component.GetGqlTypeLocalizedName(
                                GetResourceManager(component), true));
        #endregion

        #region Конструкторы

        /// <summary>
        /// Legacy constructor: it stores only the raw-info factories, leaving both adapter-based
        /// factories unset.
        /// </summary>
        [Obsolete]
        public UpdateEntityDataInputGTBuilder(
            BaseGTBuilderArgs args,
            Func<GqlEntityAdapter, EntityBasePropertyInfo, InputObjectGraphType> ensureMutateEntityDataContainerInputType,
            Func<EntityManyToAnyInfo, InputObjectGraphType> ensureMutatePolymorphicEntitiesDataContainerInputType)
            : base(args)
        {
            _ensureMutateEntityDataContainerInputType = ensureMutateEntityDataContainerInputType;
            _ensureMutatePolymorphicEntitiesDataContainerInputType = ensureMutatePolymorphicEntitiesDataContainerInputType;

        }

        /// <summary>
        /// Preferred constructor: it stores only the adapter-based factories, so the obsolete
        /// overrides return null.
        /// </summary>
        public UpdateEntityDataInputGTBuilder(
            BaseGTBuilderArgs args,
            Func<GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, InputObjectGraphType> ensureMutateEntityDataContainerGqlInputType,
            Func<GqlManyToAnyPropertyAdapter, InputObjectGraphType> ensureMutatePolymorphicEntitiesDataContainerGqlInputType)
            : base(args)
        {
            _ensureMutateEntityDataContainerGqlInputType = ensureMutateEntityDataContainerGqlInputType;
            _ensureMutatePolymorphicEntitiesDataContainerGqlInputType = ensureMutatePolymorphicEntitiesDataContainerGqlInputType;
        }


        #endregion

        #region Конкретные переопределения

        /// <summary>
        /// Adds no update-specific fields; the result only carries the extra fields the base class
        /// adds.
        /// </summary>
        protected override void AddAdditionalFields(InputObjectGraphType resultType)
        {
            base.AddAdditionalFields(resultType);
        }

        /// <summary>
        /// Доступно ли свойство
        /// </summary>
        /// <param name="basePropertyInfo"></param>
        /// <returns></returns>
        [Obsolete]
        protected override bool AvailableProperty(EntityBasePropertyInfo basePropertyInfo) =>
            basePropertyInfo.FieldIsUpdating;

        /// <summary>
        /// A property reaches the update input type only when its FieldIsUpdating flag is set, so
        /// fields that cannot be updated stay out of update mutations.
        /// </summary>
        protected override bool AvailableProperty(IGqlBasePropertyAdapter<EntityBasePropertyInfo> basePropertyInfo) =>
            basePropertyInfo.FieldIsUpdating;

        #endregion
    }
}
