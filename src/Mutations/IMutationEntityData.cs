using Briraria.Platform.GraphQL.Services.Mutations.MutationNodes;
using Briraria.Platform.Storage.Filters.OperationSets;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace Briraria.Platform.GraphQL.Services.Mutations;

/// <summary>
/// Интерфейс для узлов, до конечных свойств включительно.<br/>
/// Представляет мутацию сущности в целом: создание, обновление или удаление
/// </summary>
public interface IMutationEntityData : IMutationNode
{
    /// <summary>
    /// Узлы свойств сущности в мутации.<br/>
    /// Сравниваются только объекты типа PropertyInfo.
    /// </summary>
    HashSet<IPropertyNode> PropertyNodes { get; }

    /// <summary>
    /// Ключи найденной сущности.
    /// </summary>
    object?[] KeyValues { get; }

    /// <summary>
    /// The CLR type used to find or create the entity in the data context.
    /// </summary>
    Type EntityType { get; }

    /// <summary>
    /// Присвоенный объект
    /// </summary>
    object? EntityValue { get; set; }

    /// <summary>
    /// Ищет сущность в базе и при отсутствии кидает исключение.
    /// </summary>
    Task<object?> _FindEntity(IDbContext db, IServiceProvider serviceProvider,
        IMiddlewareContext baseContextData);

    /// <summary>
    /// Исключение не найденной сущности.
    /// </summary>
    Exception ObjectNotFoundException();

    /// <summary>
    /// В зависимости от типа мутации создает объект или возвращает найденное ссылное(InUpdate).
    /// </summary>
    object? _CreateEntity(IDbContext db);

    /// <summary>
    /// Может быть сущность является медиа тоже.
    /// </summary>
    ActionMutationNode? GetCreateMutationNode();

    /// <summary>
    /// Может быть сущность является медиа тоже.
    /// </summary>
    ActionMutationNode? GetUpdateMutationNode();

    /// <summary>
    /// Может быть сущность является медиа тоже.
    /// </summary>
    ActionMutationNode? GetDeleteMutationNode();

    /// <summary>
    /// Может быть сущность является медиа тоже.
    /// </summary>
    ActionMutationNode? GetAttachMutationNode();
}

/// <summary>
/// Интерфейс для всех объектов сущностей.
/// </summary>
public interface IMutationEntityData<TEntity> : IMutationEntityData
{
    /// <summary>
    /// Выражение для сравнения конкретного ключа.
    /// </summary>
    Expression<Func<TEntity, bool>> PKComparerExpression { get; }
}
