/*
 * Checks that POST /graphql answers both a single request and a batch with status 200 and a JSON
 * body matching the expected result. Each case builds the controller from the example back end's
 * own service provider, so it uses the same schema, executer and listeners as the back end. The
 * test calls PostAsync and then runs the returned action result against a fake HTTP context. It
 * then reads the written bytes back for comparison.
 */
using System.Text;
using System.Text.Json;
using Briraria.Platform.GraphQL.Services.Tests.Example;
using global::Example;
using GraphQL;
using GraphQL.Execution;
using GraphQL.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Web;

/// <summary>
/// S1: POST /graphql of the example back end, answered by GraphQLResult and GraphQLBatchResult.
/// </summary>
public class GraphQLControllerTests
{
    /// <summary>
    /// The second case is a batch, and its answers come back as an array in request order: the
    /// misspelled field fails validation only in the second entry, the first still returns data,
    /// and the status stays 200.
    /// </summary>
    [Theory]
    [InlineData("""{"query":"{ getOrder(id: 1) { number } }"}""", """{"data":{"getOrder":{"number":"A-1001"}}}""")]
    [InlineData("""[{"query":"{ getOrder(id: 3) { number } }"},{"query":"query($id: Long!) { getOrder(id: $id) { numbr } }","variables":{"id":2}}]""",
        """[{"data":{"getOrder":{"number":"C-2001"}}},{"errors":[{"message":"Cannot query field 'numbr' on type '_IOrder'. Did you mean 'number'?","locations":[{"line":1,"column":41}],"extensions":{"code":"FIELDS_ON_CORRECT_TYPE","codes":["FIELDS_ON_CORRECT_TYPE"],"number":"5.3.1","FieldNotFound":{"FieldName":"numbr","SourceType":"_IOrder"}}}]}]""")]
    public async Task Post_AnswersEachRequestInOrderWithStatus200(string body, string expected)
    {
        using var backend = new ShopBackend();
        var services = backend.Executor.ServiceProvider;
        // The response body is swapped for a MemoryStream so that whatever the result writes can
        // be read back afterwards.
        var http = new DefaultHttpContext { RequestServices = services, Response = { Body = new MemoryStream() } };
        var controller = new GraphQLController(services.GetRequiredService<ISchema>(), services.GetRequiredService<IDocumentExecuter>(),
            services.GetServices<IDocumentExecutionListener>()) { ControllerContext = new ControllerContext { HttpContext = http } };

        var result = await controller.PostAsync(JsonDocument.Parse(body).RootElement);
        // Nothing reaches the response until the action result is executed against this same
        // controller context.
        await result.ExecuteResultAsync(controller.ControllerContext);

        Assert.Equal(200, http.Response.StatusCode);
        Assert.Equal("application/json", http.Response.ContentType);
        // The body is decoded as UTF-8 and passed with the expected JSON to the back end's
        // validator, which reports mismatches through Assert.Equal.
        await backend.Executor.ValidateJsonResultAsync(Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray()), expected, Assert.Equal);
    }
}
