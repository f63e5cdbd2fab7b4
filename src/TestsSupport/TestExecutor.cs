/*
 * Test helper that runs GraphQL queries through the schema and document executer taken from the
 * given service provider. Each run builds a user context holding that provider, a ClaimsPrincipal
 * and a user-data dictionary seeded with one sample pair. The callback overload builds a variables
 * dictionary and delegates to the main overload. The two validation methods pass both sides
 * through the registered text serializer before handing them to the caller's equality check.
 */
using System.Security.Claims;
using GraphQL;
using GraphQL.Execution;
using GraphQL.Types;
using GraphQLParser.AST;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.GraphQL.Services.TestsSupport;

public class TestExecutor(IServiceProvider serviceProvider)
{
    public static readonly string UserDataSampleKey = $"SampleKey";
    public static readonly string UserDataSampleValue = $"SampleValue";

    public IServiceProvider ServiceProvider { get; } = serviceProvider;
    public ClaimsPrincipal User { get; set; } = new();

    /// <summary>
    /// This same dictionary instance goes into every execution's user context, so entries written
    /// during one run, such as the request id, are still there in later runs on this executor.
    /// </summary>
    public IDictionary<string, object> UserData { get; set; } = new Dictionary<string, object>
    {
        { UserDataSampleKey, UserDataSampleValue }
    };

    /// <summary>
    /// The args dictionary is never null here, so variables are always set, possibly empty, and
    /// both exception flags are fixed to true.
    /// </summary>
    public async Task<ExecutionResult> ExecuteAsync(string query, Action<Dictionary<string, object>>? addArgs)
    {
        var args = new Dictionary<string, object>();
        addArgs?.Invoke(args);
        return await ExecuteAsync(query, args, true, true);
    }

    public async Task<ExecutionResult> ExecuteAsync(
        string query, 
        Dictionary<string, object>? args = null,
        bool throwOnUnhandledException = true,
        bool rewriteUnhandledExceptionMessage = true,
        string? requestId = null)
    {
        var schema = ServiceProvider.GetRequiredService<ISchema>();

        if (requestId != null)
            UserData["Briraria.Platform:RequestId"] = requestId;

        var graphQLDocumentBuilder = new GraphQLDocumentBuilder();
        // Parsing happens before the executer is called, so a query that fails to parse throws
        // from this call instead of appearing as an error in the result.
        var parsedQuery = graphQLDocumentBuilder.Build(query);

        var result = await ServiceProvider.GetRequiredService<IDocumentExecuter>().ExecuteAsync(options =>
        {
            options.Schema = schema;
            options.Query = query;
            options.Document = parsedQuery;
            options.UserContext.Add("ServiceProvider", ServiceProvider);
            options.UserContext.Add("User", User);
            options.UserContext.Add("UserData", UserData);
            var cancellationTokenSource = new CancellationTokenSource();
            options.CancellationToken = cancellationTokenSource.Token;
            options.ThrowOnUnhandledException = throwOnUnhandledException;
            // When rewriting is on, the error message becomes the original exception's own
            // message.
            options.UnhandledExceptionDelegate = ctx =>
            {
                if (rewriteUnhandledExceptionMessage && ctx.OriginalException != null)
                    ctx.ErrorMessage = ctx.OriginalException.Message;

                return Task.CompletedTask;
            };

            if (args != null)
                options.Variables = new Inputs(args);

            // Every registered listener is attached; with none registered the loop adds nothing.
            foreach (var listener in ServiceProvider.GetRequiredService<IEnumerable<IDocumentExecutionListener>>())
            {
                options.Listeners.Add(listener);
            }

            // Assigning this replaces the executer's default rule set with the project's list.
            options.ValidationRules = global::Briraria.Platform.GraphQL.Services.ValidationRules.ValidationHelper.ValidationRules;
        });

        return result;
    }

    /// <summary>
    /// The expected text is parsed and re-serialized so its whitespace and layout do not affect the
    /// comparison; the callback receives expected first, actual second.
    /// </summary>
    public async Task ValidateResultAsync(ExecutionResult result, string expectedResult, Action<string, string> assertEqual)
    {
        var textSerializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        var expectedResultObject = textSerializer.Deserialize<object>(expectedResult);
        var expectedResultText    = textSerializer.Serialize(expectedResultObject);
        var actualResultText        = textSerializer.Serialize(result);
        assertEqual(expectedResultText, actualResultText);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the method above, the actual side is raw JSON, so both strings are round-tripped
    /// through the same serializer before comparing.
    /// </summary>
    public async Task ValidateJsonResultAsync(string actualResult, string expectedResult, Action<string, string> assertEqual)
    {
        var textSerializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        var expectedResultObject = textSerializer.Deserialize<object>(expectedResult);
        var expectedResultText  = textSerializer.Serialize(expectedResultObject);
        var actualResultObject = textSerializer.Deserialize<object>(actualResult);
        var actualResultText  = textSerializer.Serialize(actualResultObject);
        assertEqual(expectedResultText, actualResultText);

        // Any exception from assertEqual surfaces as a faulted task to the awaiting caller.
        await Task.CompletedTask;
    }
}
