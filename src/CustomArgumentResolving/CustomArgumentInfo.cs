/*
 * Describes a user-defined argument that is attached to named fields, with its CLR type, optional
 * default value, user data key and owner, which defaults to the query marker.
 */
namespace Briraria.Platform.GraphQL.Services.CustomArgumentResolving;

/// <summary>
/// User defined argument, used when resolving 
/// </summary>
public class CustomArgumentInfo
{
    public const string QueryOwner = "_Query";
    public const string MutationOwner = "_Mutation";
    
    public string Name { get; set; }
    public string? Description { get; set; }
    public string[] Fields { get; set; }
    public Type ArgumentType { get; set; }
    public object? DefaultValue { get; set; }
    public string UserDataKey { get; set; }
    public string Owner { get; set; } = QueryOwner;

    public CustomArgumentInfo()
    {
        
    }

    /// <summary>
    /// The checks run in a fixed order and throw on the first failure: Fields null or empty, then
    /// the user data key, type, owner and name. Description and DefaultValue are not checked.
    /// </summary>
    public void CheckForErrors()
    {
        if (Fields == null)
            throw new ArgumentNullException(nameof(Fields));
        if (Fields.Length == 0)
            throw new ArgumentOutOfRangeException(nameof(Fields));
        if (!UserDataKey.HasValue())
            throw new ArgumentOutOfRangeException(nameof(UserDataKey));
        if (ArgumentType == null)
            throw new ArgumentNullException(nameof(ArgumentType));
        if(Owner.HasValue() == false)
            throw new ArgumentOutOfRangeException(nameof(Owner));
        if(Name.HasValue() == false)
            throw new ArgumentOutOfRangeException(nameof(Name));
    }
}
