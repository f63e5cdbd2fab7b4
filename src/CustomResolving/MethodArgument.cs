/*
 * Holds one argument value prepared for a reflective method call, with its type and name. Static
 * checks classify method parameters as cancellation tokens, middleware context or mutation
 * payloads.
 */
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.Storage.Middleware;
using System.Reflection;
using System.Threading;

namespace Briraria.Platform.GraphQL.Services.CustomResolving;

internal class MethodArgument
{
    public Type ArgType { get; set; }

    public string Name { get; set; }

    public object Value { get; set; }

    public bool IsTechnicalArg { get; set; }

    public MethodArgument(Type argType, string name, object value, bool isTechnicalArg = false, bool allowConversion = false)
    {
        this.ArgType = argType;
        this.Name = name;
        this.Value = value;
        this.IsTechnicalArg = isTechnicalArg;

        // Conversion runs only when it is requested and the runtime type differs exactly from
        // argType; a null value, or one already of argType, is stored as given.
        if (allowConversion && value != null && value.GetType() != argType)
        {
            Value = value.ConvertTo(argType);
        }
    }

    public static bool IsCancellationToken(ParameterInfo parameterInfo)
    {
        return parameterInfo.ParameterType == typeof(CancellationToken);
    }

    public static bool IsBaseContextData(ParameterInfo parameterInfo)
    {
        return parameterInfo.ParameterType == typeof(MiddlewareContextBase);
    }

    /// <summary>
    /// Technical parameters are CancellationToken and MiddlewareContextBase, matched by exact type,
    /// so a derived context type does not count.
    /// </summary>
    public static bool IsTechnical(ParameterInfo parameterInfo)
    {
        return IsCancellationToken(parameterInfo) || IsBaseContextData(parameterInfo);
    }

    public static bool IsMutationPayloadType(ParameterInfo parameterInfo)
    {
        // Matches a closed IMutationPayload<T> parameter type itself, not a type that implements
        // it.
        return parameterInfo.ParameterType.IsGenericType &&
               parameterInfo.ParameterType.GetGenericTypeDefinition() == typeof(IMutationPayload<>);
    }
}
