namespace Briraria.Platform.GraphQL.Services.Mutations;

/// <summary>
/// Идентификатор исполняемой мутации.
/// </summary>
public interface IMutationArgument
{
    /// <summary>
    /// Returned to the client unchanged so a response can be matched to its request; may be null.
    /// </summary>
    string? ClientMutationId { get; set; }
}
