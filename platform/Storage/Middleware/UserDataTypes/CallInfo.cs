namespace Briraria.Platform.Storage.Middleware.UserDataTypes;

/// <summary>
/// Information about a resolver call: the runtime type of the object its field belongs to (null at the root).
/// </summary>
public class CallInfo(Type? sourceType)
{
    public Type? SourceType { get; } = sourceType;
}
