/*
 * Chooses the graph type used for a CLR type by testing cases in a fixed order, where the first
 * match wins. A preferred type overrides everything, enums get the custom enumeration type, and
 * interfaces and built-in scalars map to null. Input-side operation and comparison sets get their
 * dedicated graph types, and anything else becomes an automatic output or input type.
 */
using Briraria.Platform.GraphQL.Services.Types.AutoTypes;
using Briraria.Platform.GraphQL.Services.Types.Scalars;
using Briraria.Platform.Storage.Filters;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.OperationSets;

using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Types.Providers;

public class GraphTypeMappingProvider : IGraphTypeMappingProvider
{
    public Type? GetGraphTypeFromClrType(Type clrType, bool isInputType, Type? preferredType)
    {
        if (preferredType != null)
        {
            return preferredType;
        }
        else if (clrType.IsEnum)
        {
            return typeof(BrirariaEnumerationGraphType<>).MakeGenericType(clrType);
        }
        else if (clrType.IsInterface || SchemaTypes.BuiltInScalarMappings.ContainsKey(clrType))
        {
            return null;
        }
        else if (isInputType && clrType.IsGenericType && clrType.GetGenericTypeDefinition() == typeof(ComparisonTargetSet<>))
        {
            return typeof(ComparisonTargetSetGraphType<>).MakeGenericType(clrType.GenericTypeArguments[0]);
        }
        else if (isInputType && clrType.IsGenericType && clrType.GetGenericTypeDefinition() == typeof(CountOperationSet<>))
        {
            return typeof(CountOperationSetGraphType<>).MakeGenericType(clrType.GenericTypeArguments[0]);
        }
        else if (isInputType && clrType.IsAssignableTo(typeof(SimpleOperationSet)))
        {
            // Tested after the two generic set cases, so those generic types are matched by their
            // own branches first.
            return typeof(OperationSetGraphType<>).MakeGenericType(clrType);
        }
        else if (isInputType && (clrType.IsAssignableTo(typeof(IComparisonTargetSetList))))
        {
            // The list is mapped through its first generic argument: a list type with argument T
            // yields a list of non-null comparison target set graph types of T.
            return typeof(ListGraphType<>).MakeGenericType(typeof(NonNullGraphType<>).MakeGenericType(typeof(ComparisonTargetSetGraphType<>).MakeGenericType(clrType.GenericTypeArguments[0].UnderlyingSystemType)));
        }
        else if (!isInputType)
        {
            return typeof(AutoOutput<>).MakeGenericType(clrType);
        }
        else
        {
            return typeof(AutoInput<>).MakeGenericType(clrType);
        }
    }
}
