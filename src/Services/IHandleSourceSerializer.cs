using Briraria.Platform.Storage.Blob.HandleSources;

namespace Briraria.Platform.GraphQL.Services.Services;

/// <summary>
/// Responsible for serializing an <see cref="IHandleSource"/> to a string when possible.
/// </summary>
public interface IHandleSourceSerializer
{
    /// <summary>
    /// Serializes the given handle source and returns the result as a string.
    /// </summary>
    /// <param name="source">The handle source to serialize.</param>
    /// <returns>Serialized string representation of the source.</returns>
    Task<string> SerializeAsync(IHandleSource source);

    /// <summary>
    /// Checks if the source can be serialized.
    /// </summary>
    /// <param name="source">The handle source to check.</param>
    /// <returns>True if the source can be serialized; otherwise, false.</returns>
    bool CanSerialize(IHandleSource source);
}
