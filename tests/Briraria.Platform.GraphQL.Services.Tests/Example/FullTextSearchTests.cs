using System.Text.Json;
using Briraria.Platform.Storage.FullText;
using GraphQL;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Example;

/// <summary>
/// Full-text search (R14): root connections filtered by a full-text group or field, ordered by score, answered
/// through the search stand-in's index of the example's customers.
/// </summary>
public sealed class FullTextSearchTests
{
    // The index order of this search: Bob (name), then Ann and Cleo (e-mail domain, same score, by id).
    private const string Search = """anything: { fullText: "example.com bob" }""";

    [Fact]
    public async Task SearchByGroupAndField_GivesHitsByScoreWithHighlightsAndTheNotice()
    {
        using var backend = new ShopBackend();
        await backend.AssertResultAsync($$"""
            { group: customersCr(filter: { {{Search}} }) {
                totalCount edges { node { name } fullTextHit { score highlights { field matches } } } }
              field: customersPg(filter: { name: { fullText: "park OR" } }) {
                totalCount edges { node { name } fullTextHit { highlights { field matches } } } } }
            """,
            """
            {"data":{
              "group":{"totalCount":3,"edges":[
                {"node":{"name":"Bob Stone"},"fullTextHit":{"score":0.1798248440027237,"highlights":[{"field":"name","matches":["<em>Bob</em> Stone"]}]}},
                {"node":{"name":"Ann Lee"},"fullTextHit":{"score":0.09103524684906006,"highlights":[{"field":"email","matches":["ann@<em>example.com</em>"]}]}},
                {"node":{"name":"Cleo Park"},"fullTextHit":{"score":0.09103524684906006,"highlights":[{"field":"email","matches":["cleo@<em>example.com</em>"]}]}}]},
              "field":{"totalCount":1,"edges":[{"node":{"name":"Cleo Park"},"fullTextHit":{"highlights":[{"field":"name","matches":["Cleo <em>Park</em>"]}]}}]}},
             "extensions":{"Notifications":{"IIndexedSearchService":"The search text \"park OR\" is no valid query; its words were searched."}}}
            """);
    }

    [Fact]
    public async Task Paging_ContinuesAfterEachBatchAndAfterTheCursor()
    {
        using var backend = new ShopBackend(fullText: new FullTextOption { FullTextSearchSize = 1, FillHighlightsSeparately = true });
        var page = $$"""
            customersCr(first: 2, after: AFTER, filter: { {{Search}} }) {
              totalCount relationLoadedCountToTotal edges { node { name } fullTextHit { highlights { field } } }
              pageInfo { hasNextPage } }
            """;
        var first = await backend.Executor.ExecuteAsync($"{{ {page.Replace("AFTER", "null").Replace("hasNextPage", "endCursor")} }}");
        var json = backend.Executor.ServiceProvider.GetRequiredService<IGraphQLTextSerializer>().Serialize(first);
        var cursor = JsonDocument.Parse(json).RootElement.GetProperty("data").GetProperty("customersCr")
            .GetProperty("pageInfo").GetProperty("endCursor").GetString();

        await backend.AssertResultAsync($"{{ first: {page.Replace("AFTER", "null")} next: {page.Replace("AFTER", $"\"{cursor}\"")} }}",
            """
            {"data":{
              "first":{"totalCount":2,"relationLoadedCountToTotal":"Unknown","edges":[
                {"node":{"name":"Bob Stone"},"fullTextHit":{"highlights":[{"field":"name"}]}},
                {"node":{"name":"Ann Lee"},"fullTextHit":{"highlights":[{"field":"email"}]}}],
                "pageInfo":{"hasNextPage":true}},
              "next":{"totalCount":1,"relationLoadedCountToTotal":"Equal","edges":[
                {"node":{"name":"Cleo Park"},"fullTextHit":{"highlights":[{"field":"email"}]}}],
                "pageInfo":{"hasNextPage":false}}}}
            """);
    }

    [Theory]
    [InlineData("customersCr")]
    [InlineData("customersPg")]
    public async Task RowsThatTheFilterDrops_AreLeftOutOfEdgesAndTotalCount(string connection)
    {
        using var backend = new ShopBackend();
        await backend.AssertResultAsync(
            $$"""{ {{connection}}(filter: { {{Search}}, tags: { equal: Wholesale } }) { totalCount any edges { node { name } } } }""",
            """{"data":{"CONNECTION":{"totalCount":1,"any":true,"edges":[{"node":{"name":"Cleo Park"}}]}}}""".Replace("CONNECTION", connection));
    }

    [Theory]
    [InlineData("customersCr")]
    [InlineData("customersPg")]
    public async Task EmptySearch_GivesNoEdges(string connection)
    {
        using var backend = new ShopBackend();
        await backend.AssertResultAsync(
            $$"""{ {{connection}}(filter: { anything: { fullText: "nobody" } }) { totalCount any edges { node { name } } pageInfo { hasNextPage } } }""",
            """{"data":{"CONNECTION":{"totalCount":0,"any":false,"edges":[],"pageInfo":{"hasNextPage":false}}}}""".Replace("CONNECTION", connection));
    }
}
