/*
 * Writes a batch of GraphQL execution results as one JSON response for an MVC action, using the
 * IGraphQLSerializer from request services.
 */
namespace Briraria.Platform.GraphQL.Services.Web
{
    using global::GraphQL;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.DependencyInjection;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class GraphQLBatchResult : IActionResult
    {
        private readonly IEnumerable<ExecutionResult> _results;

        public GraphQLBatchResult(IEnumerable<ExecutionResult> results)
        {
            this._results = results;
        }

        public async Task ExecuteResultAsync(ActionContext context)
        {
            var serializer = context.HttpContext.RequestServices.GetRequiredService<IGraphQLSerializer>();
            context.HttpContext.Response.ContentType = "application/json";
            // The status is always 200. Any errors travel inside each serialized result.
            context.HttpContext.Response.StatusCode = 200;
            // ToArray enumerates the results only now, at write time, and hands the serializer an
            // array.
            await serializer.WriteAsync(context.HttpContext.Response.Body, this._results.ToArray());
        }
    }
}
