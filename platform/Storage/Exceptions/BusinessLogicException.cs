namespace Briraria.Platform.Storage.Exceptions;

/// <summary>
/// A violated business rule (e.g. a record that was not found); its message is shown to the client.
/// </summary>
public class BusinessLogicException : Exception, IClientException
{
    public BusinessLogicException(string message) : base(message)
    {
    }
}
