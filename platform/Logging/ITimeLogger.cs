namespace Briraria.Platform.Logging;

/// <summary>
/// Writes a warning at most once per key within a time window.
/// </summary>
public interface ITimeLogger<TCategoryName>
{
    void LogWarning(string key, string messageFormat, params object[] args);
}
