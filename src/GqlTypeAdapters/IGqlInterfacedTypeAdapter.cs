using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL.Types;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
    /// <summary>
    /// Адаптированный графкл интерфейсированный в основной интерфейс.<br />
    /// Имеет в себе адаптированный тип сущности. <br />
    /// <br />
    /// Также он используется для расширений, в которых не надо искать свойства, но
    /// понимает наличие интерфейсов.
    /// </summary>
    public interface IGqlInterfacedTypeAdapter : IGqlInterfacedTypePartAdapter
    {
        /// <summary>
        /// Первичный ключ.
        /// </summary>
        [Obsolete]
        BasePKInfo PK { get; }

        /// <summary>
        /// Первичный ключ.
        /// </summary>
        GqlBasePKAdapter GqlPK { get; }

        /// <summary>
        /// Можно использовать в WideClass или камайн интерфейсе
        /// </summary>
        [Obsolete]
        IEnumerable<EntityBasePropertyInfo> AvailableApiPropertiesIncludingBase { get; }

        /// <summary>
        /// Includes properties inherited from the base contract, unlike GqlAvailableApiProperties.
        /// </summary>
        IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiPropertiesIncludingBase { get; }

        /// <summary>
        /// Все FT группы
        /// </summary>
        IEnumerable<FTGroupInfo> FTGroupsIncludingBase { get; }

        /// <summary>
        /// Без свойств основного интерфейса. Но оно распространяется и на расширения.
        /// </summary>
        [Obsolete]
        IEnumerable<EntityBasePropertyInfo> AvailableApiProperties { get; }

        /// <summary>
        /// Без свойств основного интерфейса. Но оно распространяется и на расширения.
        /// </summary>
        IEnumerable<IGqlBasePropertyAdapter<EntityBasePropertyInfo>> GqlAvailableApiProperties { get; }

        /// <summary>
        /// Класс-обертка пробрасывающий свойства с роутами.
        /// </summary>
        ObjectGraphType? WideClassGT { get; set; }

        /// <summary>
        /// Decides whether filter operation sets get the FT variant, see
        /// GqlRules.GetSimpleOperationSetName.
        /// </summary>
        bool SupportsFullText { get; }

        /// <summary>
        /// Интерфейс IData или интерфейс расширения IMetadataExtension.
        /// </summary>
        Type GetFilterType(Assembly assembly);

        /// <summary>
        /// Интерфейс IData или интерфейс расширения IMetadataExtension.
        /// </summary>
        Type GetOrderType(Assembly assembly);

        /// <summary>
        /// The dictionary holds assemblies with data context interfaces, looked up by key.
        /// </summary>
        Type GetCSInterface(Dictionary<string, Assembly> dataContextInterfaceAssemblies);
    }
}
