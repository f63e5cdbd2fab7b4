using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.GraphQL.Services.Extensions;

internal static class MutationPayloadExtensions
{
    /// <summary>
    /// Fills the payload of a custom mutation with the error as the registered service formats standard ones.
    /// </summary>
    public static void FillWithError(this MutationPayload payload, Exception exception, IServiceProvider serviceProvider) =>
        serviceProvider.GetRequiredService<IGraphQlMutationErrorHandlingService>().Process(exception, payload);
}
