/*
 * Plain request shape with variables as a string-to-object dictionary; JsonSerialize writes the
 * whole object as JSON.
 */
using System.Collections.Generic;
using System.Text.Json;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Web;

public class SaveableGraphQLRequest
{
	public string OperationName { get; set; }

	public string Query { get; set; }

	public Dictionary<string, object> Variables { get; set; }

	public virtual string JsonSerialize() => JsonSerializer.Serialize(this);
}
