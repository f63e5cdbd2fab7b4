using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;

public interface IGqlSimplePropertyAdapter<out TProperty> : IGqlBasePropertyAdapter<TProperty>
    where TProperty : EntitySimplePropertyInfo

{
    /// <summary>
    /// Можно из кода установить в FALSE.<br/>
    /// Все свойства типа BasePKInfo, где содержаться они.
    /// </summary>
    bool IsSupportedInGraphQLAPI { get; }

    /// <summary>
    /// The stored type name, used as the key into GqlStandardHbmTypeRegistry.
    /// </summary>
    HbmType HbmType { get; }

    /// <summary>
    /// Список свойств по которым можно фильтровать.<br/>
    /// На данный момент все свойства. Если это может влиять на производительность,
    /// то можно будет исключить.
    /// </summary>
    bool IsOrderingSupported { get; }

    HbmTypeInfo HbmTypeInfo { get; }

    /// <summary>
    /// Selects the FT operation set for this property when true.
    /// </summary>
    bool SupportsFullText { get; }
}
