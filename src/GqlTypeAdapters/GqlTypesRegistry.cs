using GraphQL.Types;
using Briraria.Platform.GraphQL.TypeAdapters;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters;

/// <summary>
/// Holds the lookup tables used while building the GraphQL schema, together with the base registry
/// they were built from.
/// </summary>
public class GqlTypesRegistry
{
  // В этом словаре есть запись для каждого сущности и компонента, используемого в GraphQL.
  public Dictionary<string, GqlEntityAdapter> FullNameToGqlEntity { get; private set; }

  // В этом словаре есть запись для каждого сущности, используемого в GraphQL.
  public Dictionary<EntityAdapter, GqlEntityAdapter> EntityToGqlEntity { get; private set; }

  /*
   * Словарь, содержащий сгенерированные типы для входных DataContainer'ов полиморфных типов.
   * Ключом словаря является имя отношения, в котором встречается данный входной DataContainer.
   */
  public Dictionary<string, InputObjectGraphType> NameToPolymorphicDataContainerInput { get; private set; }

  /*
   * Словарь, содержащий сгенерированные интерфейсы для полиморфных типов.
   * Ключом словаря является имя полиморфного типа, для которого создан данный интерфейс.
   */
  public Dictionary<string, InterfaceGraphType> NameToPolymorphicInterface { get; private set; }

  public TypesRegistry BaseRegistry { get; set; }

  public GqlTypesRegistry(
    Dictionary<string, GqlEntityAdapter> fullNameToGqlEntity,
    Dictionary<EntityAdapter, GqlEntityAdapter> entityToGqlEntity,
    TypesRegistry baseRegistry
    )
  {
    // The two entity dictionaries are stored as passed, not copied, so later changes by the caller
    // show up here.
    FullNameToGqlEntity = fullNameToGqlEntity;
    EntityToGqlEntity = entityToGqlEntity;
    BaseRegistry = baseRegistry;
    // The polymorphic caches always start empty and are filled as polymorphic types are generated.
    NameToPolymorphicDataContainerInput = [];
    NameToPolymorphicInterface = [];
  }
}
