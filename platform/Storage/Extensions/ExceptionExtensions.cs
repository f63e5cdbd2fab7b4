namespace Briraria.Platform.Storage.Extensions;

public static class ExceptionExtensions
{
    private const string CodeKey = "Code";

    /// <summary>
    /// The messages of the exception and of all its inner exceptions (every one of an AggregateException), outer
    /// first, one per line.
    /// </summary>
    /// <param name="withTypeNames">Prefix each message with the full name of its exception type.</param>
    /// <param name="distinct">Leave out a message equal to one already listed.</param>
    public static string GetAllMessages(this Exception exception, bool withTypeNames = false, bool distinct = true)
    {
        var messages = Flatten(exception)
            .Select(e => withTypeNames ? $"{e.GetType().FullName}: {e.Message}" : e.Message);

        return string.Join(Environment.NewLine, distinct ? messages.Distinct() : messages);
    }

    /// <summary>
    /// The code stored on the exception by <see cref="SetCode"/>, or null.
    /// </summary>
    public static string? GetCode(this Exception exception) => exception.Data[CodeKey] as string;

    /// <summary>
    /// Stores a code on the exception (in <see cref="Exception.Data"/>) so clients can tell kinds of errors apart.
    /// </summary>
    public static void SetCode(this Exception exception, string code) => exception.Data[CodeKey] = code;

    private static IEnumerable<Exception> Flatten(Exception exception)
    {
        yield return exception;

        IEnumerable<Exception> inner = exception is AggregateException aggregate
            ? aggregate.InnerExceptions
            : exception.InnerException is { } innerException ? [innerException] : [];

        foreach (var child in inner.SelectMany(Flatten))
            yield return child;
    }
}
