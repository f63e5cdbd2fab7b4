/*
 * Adjusts the GraphQL.NET error output. An unhandled error that wraps an exception gets either the
 * BusinessLogicException message or a generic resource text, plus extensions for all messages, the
 * stack trace and, when present, a code. A BrirariaFieldsOnCorrectTypeError additionally gets a
 * FieldNotFound extension holding the source type and field name.
 */
using Briraria.Platform.GraphQL.Services.ValidationRules;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Extensions;
using GraphQL;
using GraphQL.Execution;

namespace Briraria.Platform.GraphQL.Services.Common;

[Obsolete(
    "Рекомендуем использовать расширение AddDefaultGraphQLErrorInfoProvider для вывода клиенту сообщений только из BusinessLogicException.")]
public class PlatformErrorInfoProvider : ErrorInfoProvider
{
    private const string AllMessagesKey = "AllMessages";
    private const string StackTraceKey = "StackTrace";
    private const string FieldNotFoundKey = "FieldNotFound";

    public PlatformErrorInfoProvider()
    {
    }

    public PlatformErrorInfoProvider(ErrorInfoProviderOptions options) : base(options)
    {
    }

    public PlatformErrorInfoProvider(Action<ErrorInfoProviderOptions> optionsBuilder) : base(optionsBuilder)
    {
    }

    public override ErrorInfo GetInfo(ExecutionError executionError)
    {
        var info = base.GetInfo(executionError);

        // Both conditions are needed: this branch runs only for UnhandledError wrappers that carry
        // an inner exception.
        if (executionError is UnhandledError unhandledError && executionError.InnerException != null)
        {
            // Используется BusinessLogicException
            if (executionError.InnerException is BusinessLogicException businessLogicException)
                info.Message = businessLogicException.Message;
            else
                info.Message = Resources.GraphQlRequestError;

            var extensions = GetOrAddExtensions(ref info);
            extensions[AllMessagesKey] = unhandledError.InnerException.GetAllMessages(true, false);
            extensions[StackTraceKey] = unhandledError.InnerException.StackTrace;
            var exceptionCode = unhandledError.InnerException.GetCode();
            // The "code" key is written only when GetCode returns a non-null value.
            if (exceptionCode != null)
                extensions["code"] = exceptionCode;
        }

        // This check is independent of the first one, so an error matching both gets both sets of
        // extensions.
        if (executionError is BrirariaFieldsOnCorrectTypeError fieldsOnCorrectTypeError)
            GetOrAddExtensions(ref info)[FieldNotFoundKey] = new FieldInfo
            {
                SourceType = fieldsOnCorrectTypeError.SourceType,
                FieldName = fieldsOnCorrectTypeError.FieldName
            };

        return info;
    }

    private IDictionary<string, object?> GetOrAddExtensions(ref ErrorInfo info)
    {
        // info is passed by ref, so a newly created dictionary is stored in the caller's info and
        // later writes to it are kept.
        return info.Extensions ?? (info.Extensions = new Dictionary<string, object?>());
    }
}
