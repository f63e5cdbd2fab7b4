/*
 * Writes an exception into a mutation payload. It marks the payload as failed, takes Message from
 * the outer exception and sets SystemMessage from GetAllMessages.
 */
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.Storage.Extensions;
using System.Text.Json;

namespace Briraria.Platform.GraphQL.Services.Services;

/// <summary>
/// сервис обработки ошибок для мутаций
/// </summary>
internal class OldGraphQlExceptionHandlingService : IGraphQlMutationErrorHandlingService
{
    public void Process(Exception exception, IMutationPayload mutationPayload)
    {
        mutationPayload.Success = false;
        mutationPayload.Message = exception.Message;
        mutationPayload.SystemMessage = exception.GetAllMessages();

        // MessageData and MessageCode are set only when the exception carries Data entries.
        // Otherwise they keep their previous values.
        if (exception.Data.Count > 0)
        {
            mutationPayload.MessageData = JsonSerializer.Serialize(exception.Data);
            // A null code becomes an empty string.
            mutationPayload.MessageCode = exception.GetCode() ?? string.Empty;
        }
    }
}
