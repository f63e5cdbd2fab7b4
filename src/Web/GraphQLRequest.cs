/*
 * GraphQL request payload with value equality, so equal requests compare and hash alike in
 * hash-based collections. Variables take part only through a hash of their JSON, sorted by key so
 * key order does not matter.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GraphQL;
using GraphQL.SystemTextJson;


#nullable disable
namespace Briraria.Platform.GraphQL.Services.Web;

public class GraphQLRequest: IEquatable<GraphQLRequest>
{
    public string OperationName { get; set; }
        
    public string Query { get; set; }

    [JsonConverter(typeof(InputsJsonConverter))]
    public Inputs Variables { get; set; }

    /// <summary>
    /// String hash codes are randomized per process in .NET, so this value is stable only within
    /// one run.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(OperationName, Query, VariableHashCode);

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // The exact runtime type must match, so a derived instance never equals a base instance.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        return Equals((GraphQLRequest) obj);
    }

    public bool Equals(GraphQLRequest other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return OperationName == other.OperationName
               && Query == other.Query
               && Equals(VariableHashCode, other.VariableHashCode);
    }

    public virtual string JsonSerialize() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Sorting by key makes {a:1,b:2} and {b:2,a:1} serialize alike; null Variables serializes as
    /// "null".
    /// </summary>
    internal int VariableHashCode =>
        JsonSerializer.Serialize(Variables?.OrderBy(x => x.Key)).GetHashCode();
}
