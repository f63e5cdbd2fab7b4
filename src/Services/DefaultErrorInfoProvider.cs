/*
 * Extends GraphQL.NET's error info provider so each execution error's output carries
 * project-specific details on top of what the base class produces. For an unhandled error that
 * wraps an inner exception, the message is replaced by that exception's client message and
 * extension entries are added: all messages and the stack trace only when ExposeExceptionDetails
 * is on, and "code" when one is found. A field-not-found validation error gets a FieldNotFound
 * entry with its source type and field name.
 */
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.ValidationRules;
using Briraria.Platform.Storage.Extensions;

using GraphQL;
using GraphQL.Execution;
using GraphQL.Types;

using Microsoft.Extensions.Options;

namespace Briraria.Platform.GraphQL.Services.Services;

public class DefaultErrorInfoProvider : ErrorInfoProvider
{
    private const string AllMessagesKey = "AllMessages";
    private const string StackTraceKey = "StackTrace";
    private const string FieldNotFoundKey = "FieldNotFound";

    private readonly ErrorInfoProviderOptions _options;

    public DefaultErrorInfoProvider(IOptions<ErrorInfoProviderOptions> options)
      : base(options.Value)
    {
        _options = options.Value;
    }

    public override ErrorInfo GetInfo(ExecutionError executionError)
    {
        var result = base.GetInfo(executionError);

        // The pattern only matches when an inner exception exists, so any other error keeps the
        // base message and extensions.
        if (executionError is UnhandledError { InnerException: not null } unhandled)
        {
            result.Message = unhandled.InnerException.GetClientErrorMessage();
            var extensions = GetOrAddExtensions(ref result);
            if (_options.ExposeExceptionDetails)
            {
                extensions[AllMessagesKey] = unhandled.InnerException.GetAllMessages();
                extensions[StackTraceKey] = unhandled.InnerException.StackTrace;
            }
            var code = unhandled.InnerException.GetCode();
            if (code != null)
                extensions["code"] = code;
        }

        if (executionError is BrirariaFieldsOnCorrectTypeError fieldOnCorrectTypeError)
        {
            GetOrAddExtensions(ref result)[FieldNotFoundKey] = new FieldInfo() { SourceType = fieldOnCorrectTypeError.SourceType, FieldName = fieldOnCorrectTypeError.FieldName};
        }

        return result;
    }

    /// <summary>
    /// Passing by ref lets the newly created dictionary be stored back on the caller's result, so
    /// entries written later stay attached to it.
    /// </summary>
    private static IDictionary<string, object> GetOrAddExtensions(ref ErrorInfo info) =>
      info.Extensions ?? (info.Extensions = new Dictionary<string, object>());
}
