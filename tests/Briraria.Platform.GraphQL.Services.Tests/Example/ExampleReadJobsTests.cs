using System.Text;
using System.Text.Json;
using GraphQL;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Example;

/// <summary>
/// The read jobs on the example back end: connections (R3, R4, R5), links (R7 to R11), filtering (R12), ordering
/// (R13), custom arguments (R17), enums (R18) and descriptions (R20).
/// </summary>
public sealed class ExampleReadJobsTests : IDisposable
{
    private readonly ShopBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// The cursor of a cursored connection: its sort values, serialized and Base64-encoded.
    /// </summary>
    private static string Cursor(string values) => Convert.ToBase64String(Encoding.UTF8.GetBytes(values));

    [Fact]
    public Task PagedConnection_GivesThePageAfterOrBeforeARow() => _backend.AssertResultAsync(
        """
        { ordersPg(first: 1, after: "0") { totalCount any pageInfo { hasNextPage hasPreviousPage startCursor endCursor }
            edges { cursor node { number } } items { number } }
          before: ordersPg(last: 1, before: "2") { items { number } } }
        """,
        """
        {"data":{"ordersPg":{"totalCount":3,"any":true,
          "pageInfo":{"hasNextPage":true,"hasPreviousPage":true,"startCursor":"1","endCursor":"1"},
          "edges":[{"cursor":"1","node":{"number":"A-1002"}}],"items":[{"number":"A-1002"}]},
          "before":{"items":[{"number":"A-1002"}]}}}
        """);

    [Fact]
    public Task CursoredConnection_GivesTheRowsAfterAndBeforeACursor() => _backend.AssertResultAsync(
        $$"""
        { after: ordersCr(first: 1, orderby: [{status: Asc}], after: "{{Cursor("""[["enum","Shop.OrderStatus, Example","0"],["long","2"]]""")}}") {
            pageInfo { hasNextPage hasPreviousPage } items { number status } }
          before: ordersCr(last: 2, orderby: [{total: Desc}], before: "{{Cursor("""[["decimal","8"],["long","2"]]""")}}") {
            pageInfo { hasNextPage hasPreviousPage } items { number total } } }
        """,
        """
        {"data":{"after":{"pageInfo":{"hasNextPage":true,"hasPreviousPage":true},"items":[{"number":"A-1001","status":"Paid"}]},
          "before":{"pageInfo":{"hasNextPage":true,"hasPreviousPage":true},
            "items":[{"number":"C-2001","total":310},{"number":"A-1001","total":42.5}]}}}
        """);

    [Fact]
    public Task PageOfARecord_GivesThePageOrWindowThatHoldsIt() => _backend.AssertResultAsync(
        """
        { ordersPg(first: 2, pk: {id: 3}) { edges { cursor node { number } } }
          ordersCr(first: 2, pk: {id: 1}, orderby: [{total: Desc}]) { items { number } }
          getCustomer(id: 1) { ordersPg(first: 1, pk: {id: 2}) { items { number } } first: ordersPg(first: 1) { items { number } }
            ordersCr(first: 1, pk: {id: 2}) { items { number } } firstCr: ordersCr(first: 1) { items { number } } } }
        """,
        """
        {"data":{"ordersPg":{"edges":[{"cursor":"2","node":{"number":"C-2001"}}]},
          "ordersCr":{"items":[{"number":"C-2001"},{"number":"A-1001"}]},
          "getCustomer":{"ordersPg":{"items":[{"number":"A-1002"}]},"first":{"items":[{"number":"A-1001"}]},
            "ordersCr":{"items":[{"number":"A-1002"}]},"firstCr":{"items":[{"number":"A-1001"}]}}}}
        """);

    [Theory]
    [InlineData("notesPg", "pk: {id: 1}, orderby: [{target: {order: {total: Desc}}}]", "text", "Prefers e-mail")]
    [InlineData("notesCr", "pk: {id: 2}, orderby: [{target: {customer: {name: Desc}}}]", "text", "Gift wrap")]
    [InlineData("customersPg", "pk: {id: 3}, filter: {name: {fullText: \"park\"}}", "name", "Cleo Park")]
    [InlineData("customersCr", "pk: {id: 3}, filter: {anything: {fullText: \"example.com\"}}", "name", "Cleo Park")]
    [InlineData("customersCr", "pk: {id: 3}, orderby: [{name: Asc}], filter: {anything: {fullText: \"example.com\"}}", "name", "Cleo Park")]
    public async Task PageOfARecord_HoldsItUnderLinkedOrderingsAndFullTextSearches(string connection, string arguments, string field, string value)
        => Assert.Equal(value, await ItemsAsync(connection, $"first: 1, {arguments}", field));

    /// <summary>
    /// The given field of a connection's items, joined by commas.
    /// </summary>
    private async Task<string> ItemsAsync(string connection, string arguments, string field)
    {
        var result = await _backend.Executor.ExecuteAsync($"{{ {connection}({arguments}) {{ items {{ {field} }} }} }}");
        var items = Json(result).GetProperty("data").GetProperty(connection).GetProperty("items");
        return string.Join(",", items.EnumerateArray().Select(i => i.GetProperty(field).GetString()));
    }

    [Fact]
    public async Task Sets_ServeTheSiblingParentsByOneQueryPerField()
    {
        var commands = new CommandCounter();
        using var backend = new ShopBackend(configure: services => services.AddSingleton<ILoggerProvider>(commands));
        commands.Count = 0;

        await backend.AssertResultAsync(
            """
            { customers { orders { number } ordersPg(first: 1) { totalCount items { number } }
                ordersCr(last: 1) { edges { node { number } } pageInfo { hasPreviousPage endCursor } } } }
            """,
            """
            {"data":{"customers":[
              {"orders":[{"number":"A-1001"},{"number":"A-1002"}],"ordersPg":{"totalCount":2,"items":[{"number":"A-1001"}]},
               "ordersCr":{"edges":[{"node":{"number":"A-1002"}}],"pageInfo":{"hasPreviousPage":true,"endCursor":"CURSOR2"}}},
              {"orders":[],"ordersPg":{"totalCount":0,"items":[]},
               "ordersCr":{"edges":[],"pageInfo":{"hasPreviousPage":false,"endCursor":null}}},
              {"orders":[{"number":"C-2001"}],"ordersPg":{"totalCount":1,"items":[{"number":"C-2001"}]},
               "ordersCr":{"edges":[{"node":{"number":"C-2001"}}],"pageInfo":{"hasPreviousPage":true,"endCursor":"CURSOR3"}}}]}}
            """.Replace("CURSOR2", Cursor("""[["long","2"]]""")).Replace("CURSOR3", Cursor("""[["long","3"]]""")));
        // The customers, their orders, the counts and the pages of ordersPg, and the pages of ordersCr.
        Assert.Equal(5, commands.Count);
    }

    [Fact]
    public Task ToOneLinks_GiveTheLinkedRecordOrNull() => _backend.AssertResultAsync(
        """
        { a: getOrder(id: 1) { customer { name card { cardNumber customer { name } } } }
          c: getOrder(id: 3) { customer { name card { cardNumber } } } }
        """,
        """
        {"data":{"a":{"customer":{"name":"Ann Lee","card":{"cardNumber":"4000-0001","customer":{"name":"Ann Lee"}}}},
          "c":{"customer":{"name":"Cleo Park","card":null}}}}
        """);

    [Fact]
    public Task ManyToAny_GivesTheTargetAsItsObjectType() => _backend.AssertResultAsync(
        "{ notes { text target { __typename ... on Customer { name } ... on Order { number } } } }",
        """
        {"data":{"notes":[{"text":"Prefers e-mail","target":{"__typename":"Customer","name":"Ann Lee"}},
          {"text":"Gift wrap","target":{"__typename":"Order","number":"C-2001"}}]}}
        """);

    [Fact]
    public Task Component_GivesItsPropertiesOrNull() => _backend.AssertResultAsync(
        "{ customers { address { city street zip } } }",
        """
        {"data":{"customers":[{"address":{"city":"Oslo","street":"Main St 1","zip":"0150"}},{"address":null},
          {"address":{"city":"Bergen","street":"Harbour 7","zip":"5003"}}]}}
        """);

    [Fact]
    public Task DerivedEntityAndExtension_AreReadFilteredAndSorted() => _backend.AssertResultAsync(
        """
        { customersPg(filter: {loyaltyPoints: {greater: 100}}, orderby: [{loyaltyPoints: Desc}]) {
            items { __typename name loyaltyPoints ... on VipCustomer { discount } } }
          vipCustomers { name discount loyaltyPoints } }
        """,
        """
        {"data":{"customersPg":{"items":[{"__typename":"VipCustomer","name":"Cleo Park","loyaltyPoints":900,"discount":0.15},
            {"__typename":"Customer","name":"Ann Lee","loyaltyPoints":120}]},
          "vipCustomers":[{"name":"Cleo Park","discount":0.15,"loyaltyPoints":900}]}}
        """);

    [Fact]
    public Task Filtering_CombinesTheOperationsOfLinksSetsAndEnums() => _backend.AssertResultAsync(
        """
        { customersPg(filter: {or: [{orders: {exists: {status: {in: [Shipped]}}}},
            {and: [{card: {matches: {cardNumber: {startsWith: "4000"}}}}, {tags: {hasFlag: Newsletter}}]}]}) { items { name } } }
        """,
        """{"data":{"customersPg":{"items":[{"name":"Ann Lee"},{"name":"Cleo Park"}]}}}""");

    [Theory]
    [InlineData("{name: {contains: \"ee\"}}", "Ann Lee")]
    [InlineData("{name: {like: \"%Park\"}}", "Cleo Park")]
    [InlineData("{email: {isNull: true}}", "Bob Stone")]
    [InlineData("{tags: {equal: Wholesale}}", "Cleo Park")]
    [InlineData("{address: {city: {equal: \"Oslo\"}}}", "Ann Lee")]
    [InlineData("{card: {isNull: true}}", "Bob Stone,Cleo Park")]
    [InlineData("{orders: {all: {total: {greater: 10}}}}", "Bob Stone,Cleo Park")]
    [InlineData("{orders: {notExist: {}}}", "Bob Stone")]
    [InlineData("{orders: {count: {greaterOrEqual: 2}}}", "Ann Lee")]
    public async Task Filter_KeepsTheMatchingCustomers(string filter, string names)
    {
        var result = await _backend.Executor.ExecuteAsync($"{{ customersPg(filter: {filter}) {{ items {{ name }} }} }}");
        var items = Json(result).GetProperty("data").GetProperty("customersPg").GetProperty("items");
        Assert.Equal(names, string.Join(",", items.EnumerateArray().Select(c => c.GetProperty("name").GetString())));
    }

    [Fact]
    public Task ManyToAnyFilter_KeepsTheNotesWhoseTargetMatches() => _backend.AssertResultAsync(
        """
        { customer: notesPg(filter: {target: {customer: {exists: {name: {equal: "Ann Lee"}}}}}) { items { text } }
          order: notesPg(filter: {target: {or: [{order: {exists: {total: {greater: 300}}}}]}}) { items { text } } }
        """,
        """{"data":{"customer":{"items":[{"text":"Prefers e-mail"}]},"order":{"items":[{"text":"Gift wrap"}]}}}""");

    [Theory]
    [InlineData("orderLines", "[{order: {customer: {name: Desc}}}, {price: Desc}]", "product", "Teapot,Cup,Tea,Biscuits")]
    [InlineData("orders", "[{customer: {id: Desc}}]", "number", "C-2001,A-1001,A-1002")]
    [InlineData("orders", "[{status: Desc}]", "number", "C-2001,A-1001,A-1002")]
    [InlineData("customers", "[{address: {city: Asc}}]", "name", "Bob Stone,Cleo Park,Ann Lee")]
    [InlineData("customers", "[{card: {cardNumber: Desc}}]", "name", "Ann Lee,Bob Stone,Cleo Park")]
    [InlineData("notes", "[{target: {customer: {name: Asc}}}]", "text", "Gift wrap,Prefers e-mail")]
    public async Task Ordering_SortsByThePathThenByTheKey(string entities, string orderby, string field, string values)
        => Assert.Equal(values, await ItemsAsync($"{entities}Pg", $"orderby: {orderby}", field));

    [Theory]
    [InlineData("ordersCr", "orderby: [{customer: {name: Asc}}]", "number", "A-1001,A-1002,C-2001")]
    [InlineData("customersCr", "orderby: [{loyaltyPoints: Desc}], filter: {anything: {fullText: \"example.com stone\"}}",
        "name", "Cleo Park,Ann Lee,Bob Stone")]
    [InlineData("notesCr", "orderby: [{target: {order: {total: Desc}}}]", "text", "Gift wrap,Prefers e-mail")]
    [InlineData("customersCr", "orderby: [{address: {city: Asc}}], filter: {anything: {fullText: \"example.com stone\"}}",
        "name", "Bob Stone,Cleo Park,Ann Lee")]
    [InlineData("customersCr", "orderby: [{id: Desc}], filter: {anything: {fullText: \"example.com stone\"}}",
        "name", "Cleo Park,Bob Stone,Ann Lee")]
    [InlineData("customersCr", "orderby: [{card: {cardNumber: Desc}}], filter: {anything: {fullText: \"park example.com stone\"}}",
        "name", "Ann Lee,Cleo Park,Bob Stone")]
    [InlineData("customersCr", "orderby: [{_ftScore: Desc}, {loyaltyPoints: Asc}], filter: {anything: {fullText: \"example.com bob\"}}",
        "name", "Bob Stone,Ann Lee,Cleo Park")]
    public async Task CursoredPages_WalkTheRecordsOfOneLargePage(string connection, string arguments, string field, string values)
    {
        async Task<JsonElement> Page(string paging) => Json(await _backend.Executor.ExecuteAsync(
            $"{{ {connection}({paging}, {arguments}) {{ items {{ {field} }} pageInfo {{ endCursor }} }} }}")).GetProperty("data").GetProperty(connection);
        string Items(JsonElement page) => string.Join(",", page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty(field).GetString()));

        var walked = new List<string>();
        for (var page = await Page("first: 1"); Items(page) != ""; page = await Page($"first: 1, after: \"{page.GetProperty("pageInfo").GetProperty("endCursor")}\""))
            walked.Add(Items(page));
        Assert.Equal(values, Items(await Page("first: 10")));
        Assert.Equal(values, string.Join(",", walked));
    }

    [Fact]
    public async Task CursoredFullTextPage_ComparesTheTermsAfterTheScore()
    {
        // Two customers named Ann Lee: under name, score and e-mail, no row follows the one with the e-mail.
        await _backend.Executor.ExecuteAsync("""mutation { updateCustomer(input: {data: {id: 2, name: "Ann Lee"}}) { success } }""");
        var after = Cursor("""[["string","Ann Lee"],["double","0.6"],["string","ann@example.com"],["long","1"]]""");
        Assert.Equal("", await ItemsAsync("customersCr",
            $$$"""after: "{{{after}}}", orderby: [{name: Asc}, {_ftScore: Desc}, {email: Asc}], filter: {name: {fullText: "ann"}}""", "name"));
    }

    [Fact]
    public Task CustomArguments_ReachTheRootAndTheNestedResolvers() => _backend.AssertResultAsync(
        "{ customers(tag: Newsletter) { name } getOrder(id: 1) { few: lines(minQuantity: 2) { product } all: lines { product } } }",
        """
        {"data":{"customers":[{"name":"Ann Lee"}],
          "getOrder":{"few":[{"product":"Tea"}],"all":[{"product":"Tea"},{"product":"Cup"}]}}}
        """);

    [Fact]
    public Task Enums_AreNamesAndFlagsAreListsInOutputAndInput() => _backend.AssertResultAsync(
        """
        { ordersPg(filter: {status: {notIn: [Paid]}}, orderby: [{status: Asc}]) { items { status } }
          customersPg(filter: {tags: {hasFlag: Regular}}) { items { tags } } }
        """,
        """
        {"data":{"ordersPg":{"items":[{"status":"New"},{"status":"Shipped"}]},
          "customersPg":{"items":[{"tags":["Regular","Newsletter"]}]}}}
        """);

    [Fact]
    public async Task Descriptions_ComeFromTheModelsResourceClass()
    {
        var result = await _backend.Executor.ExecuteAsync(
            """{ customer: __type(name: "ICustomer") { description fields { name description } } order: __type(name: "Order") { fields { name description } } }""");
        var data = Json(result).GetProperty("data");
        string Field(string type, string name) => data.GetProperty(type).GetProperty("fields").EnumerateArray()
            .Single(f => f.GetProperty("name").GetString() == name).GetProperty("description").GetString()!;

        Assert.Equal("Base interface for entity Shop customer.", data.GetProperty("customer").GetProperty("description").GetString());
        Assert.Equal("E-mail. The address that the shop writes to.", Field("customer", "email"));
        Assert.Equal("Ordered Array of _IOrder.", Field("customer", "orders"));
        Assert.Equal("The sum of the order's lines.", Field("order", "total"));
        Assert.Equal("Shop customer. Correlated data from CustomerId.", Field("order", "customer"));
    }

    [Theory]
    [InlineData("ordersPg(first: -1)", "Pagination parameter can not be negative")]
    [InlineData("ordersPg(after: \"x\")", "Expected cursor format is 'yyyyMMddHHmmss.fffffffUTC_value' below is original value x!")]
    public async Task ConnectionArguments_OutOfRangeGiveAClientError(string field, string message)
    {
        var result = await _backend.Executor.ExecuteAsync($"{{ {field} {{ items {{ number }} }} }}", throwOnUnhandledException: false);
        var error = Json(result).GetProperty("errors").EnumerateArray().Single();
        Assert.Equal(message, error.GetProperty("message").GetString());
        Assert.Equal("CLIENT_CODE", error.GetProperty("extensions").GetProperty("code").GetString());
    }

    private JsonElement Json(ExecutionResult result) =>
        JsonDocument.Parse(_backend.Executor.ServiceProvider.GetRequiredService<IGraphQLTextSerializer>().Serialize(result)).RootElement;

    /// <summary>
    /// Counts the SQL commands that EF Core executes.
    /// </summary>
    internal sealed class CommandCounter : ILoggerProvider, ILogger
    {
        public int Count;

        public ILogger CreateLogger(string categoryName) =>
            categoryName == DbLoggerCategory.Database.Command.Name ? this : NullLogger.Instance;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (eventId.Id == RelationalEventId.CommandExecuted.Id)
                Interlocked.Increment(ref Count);
        }

        public bool IsEnabled(LogLevel logLevel) => true;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public void Dispose()
        {
        }
    }
}
