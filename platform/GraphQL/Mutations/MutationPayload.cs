using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Mutations;

/// <summary>
/// The result of a mutation; the GraphQL payload fields read its properties by name.
/// </summary>
public interface IMutationPayload
{
    bool Success { get; set; }

    string? Message { get; set; }

    /// <summary>
    /// A short code of the error.
    /// </summary>
    string? MessageCode { get; set; }

    /// <summary>
    /// The data of the error (JSON).
    /// </summary>
    string? MessageData { get; set; }

    /// <summary>
    /// The raw messages of the error.
    /// </summary>
    string? SystemMessage { get; set; }

    /// <summary>
    /// The context of the mutation, saved or failed; throws before it is set.
    /// </summary>
    MutationContext GetMutationContext();
}

/// <summary>
/// A payload whose data is a T.
/// </summary>
public interface IMutationPayload<T> : IMutationPayload
{
    T? Data { get; }
}

public class MutationPayload : IMutationPayload
{
    private MutationContext? _mutationContext;

    public string? ClientMutationId { get; set; }

    public bool Success { get; set; }

    public string? Message { get; set; }

    public string? MessageCode { get; set; }

    public string? MessageData { get; set; }

    public string? SystemMessage { get; set; }

    public object? Data { get; private set; }

    public void SetData(object? data) => Data = data;

    public void SetMutationContext(MutationContext context) => _mutationContext = context;

    public MutationContext GetMutationContext() =>
        _mutationContext ?? throw new InvalidOperationException("The mutation context is set only after the mutation has run.");
}

public class MutationPayload<T> : MutationPayload, IMutationPayload<T>
{
    T? IMutationPayload<T>.Data => (T?)Data;

    public void SetDataTyped(T data) => SetData(data);
}

/// <summary>
/// The argument of a standard (create, update, delete) mutation.
/// </summary>
public interface IStandardMutationArgument
{
}
