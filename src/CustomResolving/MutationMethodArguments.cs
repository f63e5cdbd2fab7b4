/*
 * Gathers the arguments for a reflective mutation method call, with an optional source mutation
 * argument, and returns their values in list order.
 */
using Briraria.Platform.GraphQL.Services.Mutations;

namespace Briraria.Platform.GraphQL.Services.CustomResolving;

internal class MutationMethodArguments
{
    public IMutationArgument? SourceMutationArgument { get; set; }

    public List<MethodArgument> MethodArgs { get; set; } = new List<MethodArgument>();

    public object?[] GetMethodArgsValuesArray() => MethodArgs.Select(a => a.Value).ToArray();
}
