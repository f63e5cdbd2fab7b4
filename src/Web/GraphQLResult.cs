/*
 * ASP.NET Core action result that writes a GraphQL ExecutionResult as a JSON body, using the
 * IGraphQLSerializer from the request's services. The status is set to 200 whatever the result
 * holds.
 */
using System.Threading.Tasks;
using GraphQL;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Web;

public class GraphQLResult : IActionResult
{
    private readonly ExecutionResult _result;

    public GraphQLResult(ExecutionResult result)
    {
        _result = result;
    }

    public async Task ExecuteResultAsync(ActionContext context)
    {
        // GetRequiredService throws if no serializer is registered.
        var serializer = context.HttpContext.RequestServices.GetRequiredService<IGraphQLSerializer>();

        // Headers are set before the body is written, since they cannot change once the response
        // has started.
        context.HttpContext.Response.ContentType = "application/json";
        context.HttpContext.Response.StatusCode = 200;
        await serializer.WriteAsync(context.HttpContext.Response.Body, _result);
    }
}
