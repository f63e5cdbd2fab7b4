/*
 * Gathers what is needed to expose an ApiAttribute-marked method as a GraphQL field. It takes the
 * name, description, loader name and data context type from the attribute, falling back to the
 * method or its class attribute. It wraps each parameter in a MethodParameterApiInfo, merges their
 * type mappings, and records batching and a hash of the parameter type names.
 */
using Briraria.Platform.GraphQL.CustomResolving;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Extensions;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.CustomResolving;

public class MethodApiInfo 
{
    public MethodInfo Method { get; private set; }
    public string FieldName { get; private set; }
    public string? Description { get; private set; }
    public Type? MutationMappingArgType { get; set; }
    public string? LoaderConfigName { get; set; }
    public Type? DataContextType { get; set; }
    public IEnumerable<MethodParameterApiInfo> Parameters { get; }
    public long ArgumentTypesHash { get; }

    public Dictionary<Type, Type> MappedTypes
    {
        // When two parameters map the same source type, the mapping from the first parameter wins.
        get =>
            Parameters.Select(p => p.MappedTypes)
                .SelectMany(dict => dict)
                .GroupBy(pair => pair.Key)
                .ToDictionary(group => group.Key, group => group.First().Value);
    }

    public bool IsBatching { get; }
    
    
    public MethodApiInfo(MethodInfo method, ApiAttribute attribute, ApiClassAttribute? classAttribute,
        List<GqlEntityAdapter> allEntities, Assembly resolversAssembly)
    {
        this.Method = method;
        // A field name that is null or blank after trimming is replaced by the method's own name
        // just below.
        this.FieldName = attribute.FieldName?.Trim().ToGqlFieldName();
        if (!this.FieldName.HasValue())
            this.FieldName = method.Name.ToGqlFieldName();
        this.Description = attribute.Description?.Trim();
        // Without an explicit loader name, the loader configuration is keyed by the field name
        // that has already been resolved.
        this.LoaderConfigName = attribute.LoaderName.HasValue() ? attribute.LoaderName : FieldName;
        this.DataContextType = attribute.DataContextType ?? classAttribute?.DataContextType;
        // Select is lazy and is not materialized, so each enumeration of Parameters, including
        // each read of MappedTypes, creates new MethodParameterApiInfo objects and walks the
        // parameter types again.
        this.Parameters = method.GetParameters().Select(parameter =>
            new MethodParameterApiInfo(parameter, allEntities, resolversAssembly));
        this.IsBatching = method.IsBatching(allEntities);

        this.ArgumentTypesHash = method.GetParameters().GetHash(parameter => parameter.ParameterType.FullName.GetHashCode());
    }
}
