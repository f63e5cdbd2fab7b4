/*
 * Picks the message shown to a client for an exception: its own message if it implements
 * IClientException, otherwise the given default or the resource message.
 */
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.GraphQL.Services.Properties;
using System;

namespace Briraria.Platform.GraphQL.Services.Extensions;

public static class ExceptionExtensions
{
    public static string GetClientErrorMessage(this Exception exception, string? defaultClientMessage = null)
    {
        return exception is IClientException clientException
               ? clientException.Message
               : defaultClientMessage ?? Resources.GraphQlRequestError;
    }
}
