/*
 * Configures a GraphQL schema that maps CLR types to graph types. The constructor pins decimal,
 * TimeSpan, Guid and DateTime to specific scalar graph types and registers scalar instances. Two
 * lookups later turn a CLR type into a graph type: GetMappingInputType yields it as a Type, and
 * GetMappingType yields an instance, either a registered one or one from the service provider.
 * Both unwrap arrays, List<T> and IEnumerable<T> into list types recursively and check the
 * explicit mappings first. They then fall back to GetGraphTypeFromClrType, which chains the
 * injected mapping providers before trying built-in scalars and enums.
 */
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes;
using Briraria.Platform.GraphQL.Services.Types.Scalars;
using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.GraphQL.Services;

public class BrirariaSchema : Schema
{
    public BrirariaSchema(IServiceProvider serviceProvider) : base(serviceProvider)
    {
        // Both lookup methods consult these mappings before providers and built-in scalars, so a
        // decimal resolves to BrirariaDecimalGraphType rather than to any default decimal scalar.
        RegisterTypeMapping(typeof(decimal), typeof(BrirariaDecimalGraphType));
        RegisterTypeMapping(typeof(TimeSpan), typeof(TimeSpanMicrosecondsGraphType));
        RegisterTypeMapping(typeof(Guid), typeof(GuidGraphType));
        RegisterTypeMapping(typeof(DateTime), typeof(BrirariaDateTimeGraphType));

        // GetMappingType looks up instances registered here by exact runtime type before it falls
        // back to the service container.
        RegisterType(new BooleanGraphType());
        RegisterType(new FloatGraphType());
        RegisterType(new ByteGraphType());
        RegisterType(new SByteGraphType());
        RegisterType(new ShortGraphType());
        RegisterType(new UShortGraphType());
        RegisterType(new IntGraphType());
        RegisterType(new LongGraphType());
        RegisterType(new ULongGraphType());
        RegisterType(new GuidGraphType());
        RegisterType(new DateTimeOffsetGraphType());
        RegisterType(new StringGraphType());
        RegisterType(new UriGraphType());

        RegisterType(new TimeSpanMicrosecondsGraphType());
        RegisterType(new BrirariaDecimalGraphType());
        RegisterType(new ByteArrayGraphType());
        RegisterType(new BrirariaDateTimeGraphType());

        RegisterType(new FullTextHitType());
    }

    /// <summary>
    /// These are open generic definitions that the lookups treat as lists, matched by generic type
    /// definition. Other collections, such as a HashSet&lt;T&gt;, are not unwrapped and are looked
    /// up as themselves.
    /// </summary>
    private readonly Type[] _supportedCustomCollectionTypes = new[]
                                                              {
                                                                  typeof(List<>),
                                                                  typeof(IEnumerable<>)
                                                              };

    /// <summary>
    /// The override has an empty body, so the base schema validation step performs no checks for
    /// this schema.
    /// </summary>
    protected override void Validate()
    {
    }

    public Type? GetMappingInputType(Type clrType)
    {
        // For example, int[] recurses on int, which resolves through the built-in scalars, and
        // yields ListGraphType<> closed over that scalar type. If the element type maps to
        // nothing, the whole list maps to null.
        if (clrType.IsArray || (clrType.IsGenericType && _supportedCustomCollectionTypes.Contains(clrType.GetGenericTypeDefinition())))
        {
            var innerType = clrType.IsArray ? clrType.GetElementType() : clrType.GenericTypeArguments[0];
            var innerInputType = GetMappingInputType(innerType!);
            return innerInputType == null ? null : typeof(ListGraphType<>).MakeGenericType(innerInputType);
        }

        // All lookups use the underlying type, so a Nullable<T> finds the mapping of T, as in
        // GetMappingType.
        var underlyingClrType = Nullable.GetUnderlyingType(clrType) ?? clrType;

        var tuple = TypeMappings.LastOrDefault(t => t.clrType == underlyingClrType);
        // LastOrDefault returns a default tuple when nothing matches, so both members being null
        // means no mapping. When several entries match, the last one wins.
        if (tuple.clrType != null || tuple.graphType != null)
            return tuple.graphType;

        // Input lookups always pass true here and apply no NonNull wrapping, unlike
        // GetMappingType.
        return GetGraphTypeFromClrType(underlyingClrType, true);
    }

    public IGraphType? GetMappingType(Type clrType, bool isInputType)
    {
        if (clrType.IsArray || (clrType.IsGenericType && _supportedCustomCollectionTypes.Contains(clrType.GetGenericTypeDefinition())))
        {
            var innerType = clrType.IsArray ? clrType.GetElementType() : clrType.GenericTypeArguments[0];
            var innerGraphType = GetMappingType(innerType!, isInputType);
            if (innerGraphType != null) return new ListGraphType(innerGraphType);
            return null;
        }

        //https://github.com/graphql-dotnet/graphql-dotnet#non-generic-approach-2

        var isNullable = clrType.IsNullable();
        var clrUnderlyingType = isNullable ? Nullable.GetUnderlyingType(clrType) : clrType;

        // try to retrieve a previously registered graph mapping for this CLR type
        // TypeMappings mappings are stored last-in-first-out
        var mapping = TypeMappings.LastOrDefault(t => t.clrType == clrUnderlyingType);
        Type? graphType = null;
        if (mapping.clrType != null || mapping.graphType != null)
            graphType = mapping.graphType;

        if (graphType == null)
            graphType = GetGraphTypeFromClrType(clrUnderlyingType, isInputType);


        // A null here means that the mappings, the providers, the built-in scalars and the enum
        // rule all failed to recognise the type.
        if (graphType == null) return null;
        // next, check for an instance of an IGraphType with this type
        var graph = AdditionalTypeInstances.LastOrDefault(gt => gt.GetType() == graphType);
        if (graph != null)
        {
            // Only a non-nullable value type is wrapped as NonNull. For example, int gives
            // NonNull(Int), while int? and string give the bare type, and List<int> gives a
            // nullable list of NonNull(Int).
            if (isNullable || !clrUnderlyingType.IsValueType) return graph;
            return new NonNullGraphType(graph);
        }

        // else get an instance from the container
        var newGraph = (IGraphType)this.GetRequiredService(graphType);
        if (isNullable || !clrUnderlyingType.IsValueType) return newGraph;
        return new NonNullGraphType(newGraph);

    }

    private Type? GetGraphTypeFromClrType(Type clrType, bool isInputType)
    {
        Type? graphType = null;
        // Each provider receives the result so far and returns its own choice. The last provider
        // in enumeration order therefore has the final say and may keep or replace an earlier
        // answer.
        var graphTypeMappingProviders = this.GetRequiredService<IEnumerable<IGraphTypeMappingProvider>>();
        if (graphTypeMappingProviders != null)
        {
            foreach (var provider in graphTypeMappingProviders)
            {
                graphType = provider.GetGraphTypeFromClrType(clrType, isInputType, graphType);
            }
        }

        if (graphType != null)
            return graphType;

        //check for built in scalars
        if (SchemaTypes.BuiltInScalarMappings.TryGetValue(clrType, out var builtInGraphType))
            return builtInGraphType;

        // check for enums
        if (clrType.IsEnum)
            return typeof(EnumerationGraphType<>).MakeGenericType(clrType);
        return null;
    }
}
