/*
 * Bundles an optional request identifier, a reflected method and its argument values.
 */
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.Services;

public class GraphQLCustomMutationEventsArgs
{
    public string? RequestId { get; set; }

    public MethodInfo Method { get; set; } = default!;

    public IReadOnlyCollection<object?> Parameters { get; set; } = default!;
}
