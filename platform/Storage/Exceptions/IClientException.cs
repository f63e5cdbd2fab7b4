namespace Briraria.Platform.Storage.Exceptions;

/// <summary>
/// An exception whose message is meant for the client and may be shown to it as is.
/// </summary>
public interface IClientException
{
    string Message { get; }
}
