using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;

/// <summary>
/// Covariant so an adapter of a derived property type can be used where the base property type is
/// expected.
/// </summary>
public interface IGqlBasePropertyAdapter<out TProperty> where TProperty : EntityBasePropertyInfo
{
    TProperty BasePropertyInfo { get; }
    bool IsApiNullable { get; }
    string Name { get; }
    IHasApiProperties Owner { get; }
    string Namespace { get; }

    HbmPropertyApiAccess ApiAccess { get; }
    /// <summary>
    /// When set it takes the place of ApiAccess; null means no override.
    /// </summary>
    HbmPropertyApiAccess? OverriddenApiAccess { get; set; }

    bool CanRead { get; }

    /// <summary>
    /// Вовращает возможность создания свойства:<br/>
    /// isKey == true && isInsert == false - комплексный ключ -> не можем создать свойство;<br/>
    /// isKey == true && canInsert == true - можно создать свойство ключа;<br/>
    /// read-write == true - можно передать в мутацию<br/>
    /// WriteOnceOnly == true - только один раз при создании сущности<br/>
    /// ManyToOne - только один раз при создании
    /// </summary>
    bool CanCreate { get; }

    /// <summary>
    /// Whether the value may be changed in an update, as opposed to CanCreate at creation.
    /// </summary>
    bool CanChange { get; }

    /// <summary>
    /// Если ассоциация к другой сущности nullable или notNull и он в ApiAccess имеет запись Create,
    /// тогда мы можем создать этот линк. 
    /// </summary>
    bool CanCreateLinkToCreateContainer { get; }

    bool CanCreateLinkToMutateContainer { get; }
    bool CanAttachLinkToCreateContainer { get; }
    bool CanAttachLinkToMutateContainer { get; }
    bool CanDeleteLink { get; }
    bool CanDetachLink { get; }
    bool CanUpdateLink { get; }

    /// <summary>
    /// Whether the field is written during the create or the update pass of a mutation.
    /// </summary>
    bool FieldIsCreating { get; }
    bool FieldIsUpdating { get; }
}
