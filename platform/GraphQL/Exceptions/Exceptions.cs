using Briraria.Platform.Storage.Exceptions;

namespace Briraria.Platform.GraphQL.Exceptions;

/// <summary>
/// The model or the per-model classes don't fit: the schema can't be built.
/// </summary>
public class BuildSchemaException(string message) : Exception(message);

/// <summary>
/// A wrong request of the client (a bad argument or cursor); its message goes to the client.
/// </summary>
public class ClientCodeException(string message) : Exception(message), IClientException;

/// <summary>
/// A fault of the library's own code or set-up.
/// </summary>
public class CodeException(string message) : Exception(message);

/// <summary>
/// A custom [Api] method of the model doesn't fit what the library supports.
/// </summary>
public class CustomCodeException(string message) : Exception(message);
