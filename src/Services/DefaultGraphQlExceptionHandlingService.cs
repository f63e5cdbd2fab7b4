/*
 * Fills a failed mutation payload from an exception, setting client and system messages, and adds
 * data and code only when the exception carries Data entries.
 */
using System.Text.Json;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.Storage.Extensions;

namespace Briraria.Platform.GraphQL.Services.Services;

internal class DefaultGraphQlExceptionHandlingService: IGraphQlMutationErrorHandlingService
{
    public void Process(Exception exception, IMutationPayload mutationPayload)
    {
        mutationPayload.Success = false;
        mutationPayload.Message = exception.GetClientErrorMessage();
        mutationPayload.SystemMessage = exception.GetAllMessages();
        if (exception.Data.Count > 0)
        {
            mutationPayload.MessageData = JsonSerializer.Serialize(exception.Data);
            // With no code found, the empty string is used instead of null.
            mutationPayload.MessageCode = exception.GetCode() ?? string.Empty;
        }
    }
}
