using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Filters
{
  /// <summary>
  /// A filter operation with the CLR argument type or generic template and its description.
  /// </summary>
  public class FilterOperation
  {
    public OperationType OperationType { get; set; }
    public CSTypeInfo ArgumentTypeOrTemplate { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Shared single instance, built once in the static constructor.
    /// </summary>
    public static FilterOperation FullTextOperation { get; private set; }

    static FilterOperation()
    {
      FullTextOperation = CreateFullText();
    }

    /// <summary>
    /// The argument type is made nullable so the filter can compare with null. When no description
    /// is given, the standard comparison text is used, which can still be null for non-comparison
    /// operations.
    /// </summary>
    public FilterOperation(OperationType operationType, Type argumentType, string description = null)
    {
      OperationType = operationType;
      // Для null-значения
      ArgumentTypeOrTemplate = new CSTypeInfo(argumentType.EnsureNullable());
      Description = StringExtenions.HasValue(description) ? description : GetComparisonOperationDescription(operationType);
    }

    /// <summary>
    /// The type info is used as given, so the caller has to pass one that is already nullable.
    /// </summary>
    public FilterOperation(OperationType operationType, CSTypeInfo nullableTypeInfo, string description)
    {
      OperationType = operationType;
      ArgumentTypeOrTemplate = nullableTypeInfo;
      Description = description;
    }

    /// <summary>
    /// Only In and NotIn take a list of values.
    /// </summary>
    public static bool TakesMultipleValues(OperationType operationType)
    {
      return operationType == OperationType.In || operationType == OperationType.NotIn;
    }

    public static string GetComparisonOperationDescription(OperationType operationType)
    {
      switch (operationType)
      {
        case OperationType.Equal: return Resources.OperationEqual;
        case OperationType.NotEqual: return Resources.OperationNotEqual;
        case OperationType.Less: return Resources.OperationLess;
        case OperationType.LessOrEqual: return Resources.OperationLessOrEqual;
        case OperationType.Greater: return Resources.OperationGreater;
        case OperationType.GreaterOrEqual: return Resources.OperationGreaterOrEqual;
        // Operations other than comparisons get no default description.
        default: return null;
      }
    }

    private static FilterOperation CreateFullText()
    {
      return new FilterOperation(OperationType.FullText, typeof(string), Resources.OperationFullText);
    }

    public static FilterOperation[] CreateExistanceOperations()
    {
      var operations = new List<FilterOperation>()
      {
        new FilterOperation(OperationType.Exists, typeof(bool), Resources.OperationAny),
        new FilterOperation(OperationType.All, typeof(bool), Resources.OperationAll),
        new FilterOperation(OperationType.NotExist, typeof(bool), Resources.OperationNone)
      };
      return operations.ToArray();
    }

    public static FilterOperation[] CreateCountOperations()
    {
      var operations = new List<FilterOperation>()
      {
        new FilterOperation(OperationType.CountComparison, typeof(Storage.Filters.OperationSets.CountOperationSet<>), Resources.OperationCount)
      };
      return operations.ToArray();
    }
  }

  /// <summary>
  /// Binds a filter operation to the GraphQL type of its argument.
  /// </summary>
  public class GqlFilterOperation
  {
    public FilterOperation Operation { get; private set; }

    /*
     * Тип данных для аргумента операции, если он отличается от типа свойства или шаблона на C# для типа соответствующей операции.
     * Необходимо указывать значения параметра ArgumentTypeOrTemplate, так как он определяет типы данных для аргументов операций.
     * Данный тип используется для того, чтобы указать нужный тип данных для аргумента операции,
     * т.к. тип, полученный из мэппинга для типа свойства сущности, может быть другим.
     * Например, для операции Exists типом аргумента может быть Filter<TLinkedEntityName>
     */
    public GraphType GraphTypeIfDifferent { get; set; }

    public OperationType OperationType => Operation.OperationType;

    public string Description => Operation.Description;

    public GqlFilterOperation(FilterOperation operation, GraphType graphTypeIfDifferent = null)
    {
      Operation = operation;
      GraphTypeIfDifferent = graphTypeIfDifferent;
    }

    /*
     * Вычисляет тип данных GraphQL для аргумента on данного типа GraphQL свойства.
     * По умолчанию, тип данных для аргумента совпадает с типом данных свойства,
     * но может отличаться в зависимости от используемой фильтрующей операции.
     */
    public IGraphType AdaptGqlType(IGraphType graphType)
    {
      // An explicit type wins over all the adjustments below.
      if (GraphTypeIfDifferent != null)
      {
        return GraphTypeIfDifferent;
      }

      if (FilterOperation.TakesMultipleValues(OperationType))
      {
        // A non-null item type is wrapped as is. Otherwise, list items are made non-null, so Int
        // becomes [Int!].
        if (graphType is NonNullGraphType)
          return new ListGraphType(graphType);

        return new ListGraphType(new NonNullGraphType(graphType));
      }

      // A single-value argument is always optional, so the non-null wrapper is stripped and Int!
      // becomes Int.
      if (graphType is NonNullGraphType graphTypeNotNullGraphType)
      {
        return graphTypeNotNullGraphType.ResolvedType;
      }
      return graphType;
    }

    /// <summary>
    /// Creates new wrapper instances on each call, so callers can set GraphTypeIfDifferent without
    /// affecting one another.
    /// </summary>
    public static GqlFilterOperation[] CreateExistanceOperations()
    {
      var operations = new List<GqlFilterOperation>();
      foreach (var op in NavigationPropertyFilterOperations.ExistanceOperations)
      {
        operations.Add(new GqlFilterOperation(op));
      }
      return operations.ToArray();
    }

    public static GqlFilterOperation[] CreateCountOperations()
    {
      var operations = new List<GqlFilterOperation>();
      foreach (var op in NavigationPropertyFilterOperations.CountOperations)
      {
        operations.Add(new GqlFilterOperation(op));
      }
      return operations.ToArray();
    }
  }
}
