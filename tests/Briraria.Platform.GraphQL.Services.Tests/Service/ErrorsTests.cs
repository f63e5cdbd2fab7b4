/*
 * Checks the error answers of the shop backend. One part covers unknown fields with their
 * suggestions and FieldNotFound extension. The other covers failures inside execution, each giving
 * the message and code of its error info provider. The base provider's options decide whether
 * code, codes and number appear. Registering a PlatformErrorInfoProvider adds AllMessages and
 * StackTrace to the extensions and replaces the client error's message with the generic one. The
 * unexpected failure is produced by dropping the OrderLines table before the query runs.
 */
using System.Text.Json;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Tests.Example;
using GraphQL;
using GraphQL.Execution;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shop;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Service;

/// <summary>
/// S4: the unknown-field rule of ValidationHelper.ValidationRules; S5: the error info providers.
/// </summary>
public class ErrorsTests
{
    /// <summary>
    /// With ExposeCode and ExposeCodes off, code, codes and number disappear while FieldNotFound
    /// stays. For the polymorphic target, the suggestion lists the types that do have the field, as
    /// inline fragments.
    /// </summary>
    [Theory]
    [InlineData("{ customers { nam } }",
        """{"errors":[{"message":"Cannot query field 'nam' on type '_ICustomer'. Did you mean 'name'?","locations":[{"line":1,"column":15}],"extensions":{"code":"FIELDS_ON_CORRECT_TYPE","codes":["FIELDS_ON_CORRECT_TYPE"],"number":"5.3.1","FieldNotFound":{"FieldName":"nam","SourceType":"_ICustomer"}}}]}""")]
    [InlineData("{ notes { target { name } } }",
        """{"errors":[{"message":"Cannot query field 'name' on type 'INoteTargetPolymorphic'. Did you mean to use an inline fragment on 'IVipCustomer', '_IVipCustomer', 'ICustomer', '_ICustomer', or 'Customer'?","locations":[{"line":1,"column":20}],"extensions":{"code":"FIELDS_ON_CORRECT_TYPE","codes":["FIELDS_ON_CORRECT_TYPE"],"number":"5.3.1","FieldNotFound":{"FieldName":"name","SourceType":"INoteTargetPolymorphic"}}}]}""")]
    [InlineData("{ customers { nam } }",
        """{"errors":[{"message":"Cannot query field 'nam' on type '_ICustomer'. Did you mean 'name'?","locations":[{"line":1,"column":15}],"extensions":{"FieldNotFound":{"FieldName":"nam","SourceType":"_ICustomer"}}}]}""", false)]
    public async Task UnknownField_AnswersItsErrorWithSuggestions(string query, string expected, bool baseCodes = true)
    {
        // A chained assignment sets both flags to the same value.
        using var backend = new ShopBackend(services => services.Configure<ErrorInfoProviderOptions>(o => o.ExposeCode = o.ExposeCodes = baseCodes));
        await backend.AssertResultAsync(query, expected);
    }

    /// <summary>
    /// A client error (a negative page size) and an unexpected one (a table missing in the database), also with the
    /// base provider's codes off.
    /// </summary>
    [Theory]
    [InlineData(false, "{ customersPg(first: -1) { items { id } } }", "Pagination parameter can not be negative", "CLIENT_CODE")]
    [InlineData(false, "{ orderLines { id } }", "GraphQL Request Error", "SQLITE")]
    [InlineData(true, "{ customersPg(first: -1) { items { id } } }", "GraphQL Request Error", "CLIENT_CODE")]
    [InlineData(true, "{ orderLines { id } }", "GraphQL Request Error", "SQLITE")]
    [InlineData(true, "{ orderLines { id } }", "GraphQL Request Error", null, false)]
    public async Task Error_GivesTheMessageAndCodeOfItsProvider(bool platformProvider, string query, string message, string? code, bool baseCodes = true)
    {
#pragma warning disable CS0618
        using var backend = new ShopBackend(services =>
        {
            // Without the flag the backend keeps its default provider; with it, a
            // PlatformErrorInfoProvider singleton is registered, configured with the same code
            // flags.
            if (platformProvider)
                services.AddSingleton<IErrorInfoProvider>(new PlatformErrorInfoProvider(o => o.ExposeCode = o.ExposeCodes = baseCodes));
        });
#pragma warning restore CS0618
        var provider = backend.Executor.ServiceProvider;
        // Drops the table through the executor's own service provider, so only queries that read
        // OrderLines fail; customersPg still reaches its pagination check.
        provider.GetRequiredService<MainDbContext>().Database.ExecuteSqlRaw("DROP TABLE \"OrderLines\"");

        // throwOnUnhandledException is false, so the database failure is expected back as an error
        // in the result and not as an exception from ExecuteAsync.
        var result = await backend.Executor.ExecuteAsync(query, null, throwOnUnhandledException: false);

        var error = JsonDocument.Parse(provider.GetRequiredService<IGraphQLTextSerializer>().Serialize(result))
            .RootElement.GetProperty("errors")[0];
        var extensions = error.GetProperty("extensions");
        Assert.Equal(message, error.GetProperty("message").GetString());
        // A missing code property reads as null, which the last data row expects when the base
        // codes are off.
        Assert.Equal(code, extensions.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : null);
        // AllMessages and StackTrace must both be present exactly when the platform provider is in
        // use.
        Assert.Equal(platformProvider, extensions.TryGetProperty("AllMessages", out _) && extensions.TryGetProperty("StackTrace", out _));
    }
}
