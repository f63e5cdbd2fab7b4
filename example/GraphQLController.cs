/*
 * Handles GraphQL POSTs by running each request through the injected executer against one schema
 * and wrapping the outcome for the response. A body that is not a JSON array is read as one
 * request. An array is read as a batch: its requests run one after another, and their results keep
 * the input order.
 */
using System.Text.Json;
using Briraria.Platform.GraphQL.Services.ValidationRules;
using Briraria.Platform.GraphQL.Services.Web;
using GraphQL;
using GraphQL.Execution;
using GraphQL.Types;
using Microsoft.AspNetCore.Mvc;

namespace Example;

/// <summary>
/// POST /graphql: one request, or a JSON array of requests answered by an array of results.
/// </summary>
[ApiController]
public class GraphQLController(ISchema schema, IDocumentExecuter executer, IEnumerable<IDocumentExecutionListener> listeners)
    : ControllerBase
{
    [HttpPost("/graphql")]
    public async Task<IActionResult> PostAsync([FromBody] JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Array)
            return new GraphQLResult(await ExecuteAsync(body.Deserialize<GraphQLRequest>(JsonSerializerOptions.Web)!));

        var results = new List<ExecutionResult>();
        // Each request is awaited before the next one starts, so all of them share the same
        // HttpContext without overlapping.
        foreach (var request in body.Deserialize<GraphQLRequest[]>(JsonSerializerOptions.Web)!)
            results.Add(await ExecuteAsync(request));
        return new GraphQLBatchResult(results);
    }

    private Task<ExecutionResult> ExecuteAsync(GraphQLRequest request) => executer.ExecuteAsync(options =>
    {
        options.Schema = schema;
        options.Query = request.Query;
        options.OperationName = request.OperationName;
        options.Variables = request.Variables;
        options.RequestServices = HttpContext.RequestServices;
        options.CancellationToken = HttpContext.RequestAborted;
        options.UserContext.Add("ServiceProvider", HttpContext.RequestServices);
        options.UserContext.Add("User", User);
        // ExecuteAsync runs once per request, so every request in a batch gets its own empty
        // UserData dictionary.
        options.UserContext.Add("UserData", new Dictionary<string, object>());
        foreach (var listener in listeners)
            options.Listeners.Add(listener);
        options.ValidationRules = ValidationHelper.ValidationRules;
    });
}
