/*
 * Runs GraphQL documents against the shop example's custom API and compares each response with the
 * expected JSON text. The class-level backend serves most tests. Two tests build their own backend
 * with an extra service: a logger provider that counts database commands, or a query middleware.
 * The theory builds a service collection around a single nested ApiClass type whose signature is
 * invalid, and checks the error raised when the schema is first resolved.
 */
using Briraria.Platform.GraphQL.CustomResolving;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.GraphQL.Services.Tests.Service;
using Briraria.Platform.Storage.Middleware;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shop;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Example;

/// <summary>
/// The custom API of the example (ShopApi): custom queries (R16), custom mutations (W9) and a custom payload method
/// (W10), and the signatures that the schema build refuses.
/// </summary>
public sealed class CustomApiTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test starts from the same
    /// data and mutations do not carry over between tests.
    /// </summary>
    private readonly ShopBackend _backend = new();

    /// <summary>
    /// xUnit calls Dispose after each test, so each test's backend is released before the next test
    /// creates its own.
    /// </summary>
    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// Traced from the data the other tests show (totals 42.5, 8 and 310): ordered by total
    /// descending, the rows are C-2001, A-1001, A-1002. Cursor "0" is the first of them, so first 1
    /// after it gives A-1001. The filter total &gt; 10 keeps A-1001 and C-2001, so totalCount is 2.
    /// last 1 gives C-2001 with a previous page. Without ordering, head and tail give A-1001 and
    /// C-2001.
    /// </summary>
    [Fact]
    public Task QueryableMethod_GivesAListAndConnectionsThatFilterOrderAndPage() => _backend.AssertResultAsync(
        """
        { ordersSince(date: "2024-02-01") { number }
          ordersSincePg(date: "2024-01-01", first: 1, after: "0", orderby: [{total: Desc}]) { totalCount items { number } }
          ordersSinceCr(date: "2024-01-01", last: 1, filter: {total: {greater: 10}}) { totalCount items { number } pageInfo { hasPreviousPage } }
          head: ordersSinceCr(date: "2024-01-01", first: 1) { items { number } } tail: ordersSinceCr(date: "2024-01-01", last: 1) { items { number } } }
        """,
        """
        {"data":{"ordersSince":[{"number":"A-1002"},{"number":"C-2001"}],
          "ordersSincePg":{"totalCount":3,"items":[{"number":"A-1001"}]},
          "ordersSinceCr":{"totalCount":2,"items":[{"number":"C-2001"}],"pageInfo":{"hasPreviousPage":true}},
          "head":{"items":[{"number":"A-1001"}]},"tail":{"items":[{"number":"C-2001"}]}}}
        """);

    /// <summary>
    /// The New orders are the one order of total 8, and all three orders sum to 42.5 + 8 + 310 =
    /// 360.5. __typename shows that the Bergen customer comes back as its concrete VipCustomer
    /// type.
    /// </summary>
    [Fact]
    public Task ListAndObjectMethods_GiveTheirValues() => _backend.AssertResultAsync(
        """{ customersInCity(city: "Bergen") { __typename name } new: sales(status: New) { orders total } all: sales { orders total } }""",
        """
        {"data":{"customersInCity":[{"__typename":"VipCustomer","name":"Cleo Park"}],
          "new":{"orders":1,"total":8},"all":{"orders":3,"total":360.5}}}
        """);

    /// <summary>
    /// The method takes a customer entity, so displayName is offered on both customers and
    /// getVipCustomer. The VIP text with its 15% comes from the VIP's own data.
    /// </summary>
    [Fact]
    public Task EntityParameter_PutsTheFieldOnTheTypesOfTheEntity() => _backend.AssertResultAsync(
        "{ customers { displayName } getVipCustomer(id: 3) { displayName } }",
        """
        {"data":{"customers":[{"displayName":"Ann Lee"},{"displayName":"Bob Stone"},{"displayName":"Cleo Park (VIP, 15% off)"}],
          "getVipCustomer":{"displayName":"Cleo Park (VIP, 15% off)"}}}
        """);

    [Fact]
    public async Task BatchingMethods_ServeTheSiblingParentsByOneCall()
    {
        // Every command the backend logs passes through this counter, because it is registered as
        // a logger provider.
        var commands = new ExampleReadJobsTests.CommandCounter();
        using var backend = new ShopBackend(services => services.AddSingleton<ILoggerProvider>(commands));
        // Reset after the backend is built, so commands logged while the backend was being built
        // are left out of the expected 3.
        commands.Count = 0;

        // Spent is the sum of each customer's order totals, for example 42.5 + 8 = 50.5 for the
        // first customer. A customer without orders gets 0 and an empty list, not null.
        await backend.AssertResultAsync("{ customers { spent openOrders { number } } }", """
            {"data":{"customers":[{"spent":50.5,"openOrders":[{"number":"A-1001"},{"number":"A-1002"}]},
              {"spent":0,"openOrders":[]},{"spent":310,"openOrders":[]}]}}
            """);
        // The customers, then one call of Spent and one of OpenOrders for all three.
        Assert.Equal(3, commands.Count);
    }

    [Fact]
    public async Task Mutations_OfEachReturnShape_TakeTheirInputAndGiveTheirPayload()
    {
        // The fields of a mutation run one after another, so shipOrders sees the total that
        // discountOrder just lowered: 42.5 × 0.9 = 38.25. The line prices show the same 10%: 12.5
        // becomes 11.25 and 17.5 becomes 15.75.
        await _backend.AssertResultAsync("""
            mutation {
              move: moveCustomer(input: {clientMutationId: "m", customerId: 2, city: "Lima", zip: "15001"}) { clientMutationId success }
              cancel: cancelOrder(input: {clientMutationId: "c", orderId: 2}) { success data { number status } }
              discount: discountOrder(input: {clientMutationId: "d", orderId: 1, percent: 10}) { success data { product price } }
              ship: shipOrders(input: {clientMutationId: "s", orderIds: [1, 3]}) { success data { number status total } }
            }
            """, """
            {"data":{"move":{"clientMutationId":"m","success":true},
              "cancel":{"success":true,"data":{"number":"A-1002","status":"Cancelled"}},
              "discount":{"success":true,"data":[{"product":"Tea","price":11.25},{"product":"Cup","price":15.75}]},
              "ship":{"success":true,"data":[{"number":"A-1001","status":"Shipped","total":38.25},{"number":"C-2001","status":"Shipped","total":310}]}}}
            """);
        // A separate query confirms that moveCustomer stored the new address, since its payload
        // only reports success.
        await _backend.AssertResultAsync("""{ getCustomer(id: 2) { address { city zip } } __type(name: "ShipOrdersPayload") { description } }""",
            """{"data":{"getCustomer":{"address":{"city":"Lima","zip":"15001"}},"__type":{"description":"Mutation payload holding shipOrders"}}}""");

        // The task of a query of shipOrders is read as a query: through the query middlewares, here one hiding shipped orders.
        using var hiding = new ShopBackend(services => services.AddScoped<IQueryMiddleware<IOrder>, HideShippedOrders>());
        await hiding.AssertResultAsync("""mutation { shipOrders(input: {clientMutationId: "s", orderIds: [1, 2]}) { data { number } } }""",
            """{"data":{"shipOrders":{"data":[{"number":"A-1002"}]}}}""");
    }

    /// <summary>
    /// Only createOrder sets a status, so statusSet is true for it alone. The update and the delete
    /// report false, and notFound stays an empty list.
    /// </summary>
    [Fact]
    public Task PayloadMethod_GivesTheCustomDataOfTheEntitysPayloads() => _backend.AssertResultAsync(
        """
        mutation {
          create: createOrder(input: {data: {number: "B-1", date: "2024-03-01", status: New, total: 1, customer: {attachCustomer: {id: 2}}}}) {
            customData { orderChanges { statusSet notFound } } }
          update: updateOrder(input: {data: {id: 2, total: 9}}) { customData { orderChanges { statusSet } } }
          delete: deleteOrder(input: {pk: {id: 4}}) { customData { orderChanges { statusSet } } }
        }
        """,
        """
        {"data":{"create":{"customData":{"orderChanges":{"statusSet":true,"notFound":[]}}},
          "update":{"customData":{"orderChanges":{"statusSet":false}}},"delete":{"customData":{"orderChanges":{"statusSet":false}}}}}
        """);

    /// <summary>
    /// The update fails with "Object not found!", yet customData is still filled. The payload
    /// method therefore runs on the failure path too.
    /// </summary>
    [Fact]
    public Task PayloadMethod_RunsOnAFailedMutationWithItsContext() => _backend.AssertResultAsync(
        "mutation { updateOrder(input: {data: {id: 999, status: Paid}}) { success message customData { orderChanges { statusSet notFound } } } }",
        """{"data":{"updateOrder":{"success":false,"message":"Object not found!","customData":{"orderChanges":{"statusSet":false,"notFound":[]}}}}}""");

    /// <summary>
    /// Each row pins both the exception type and its message. Assert.ThrowsAny would also accept a
    /// derived type, so the formatted text is what keeps the exact type.
    /// </summary>
    [Theory]
    [InlineData(typeof(VoidQuery), "BuildSchemaException: Custom query output cannot be void!")]
    [InlineData(typeof(BatchingMutation), "BuildSchemaException: Not supported yet")]
    [InlineData(typeof(TwoEntities), "CustomCodeException: Custom methods allow only one entity in response!")]
    [InlineData(typeof(TwoInputs), "CustomCodeException: Custom mutation arguments (Move) must contain one logical input (it is missing IMutationArgument)!")]
    [InlineData(typeof(PlainInput), "CustomCodeException: Custom mutation arguments type Move does not implement IMutationArgument!")]
    [InlineData(typeof(SameName), "InvalidOperationException: Briraria.Platform.GraphQL.Services.Tests.Example.CustomApiTests+SameName - custom method was already registered!")]
    public void UnsupportedSignature_StopsTheSchemaBuildWithItsText(Type api, string error)
    {
        var services = new ServiceCollection();
        // The model comes from the *.hbm.xml files in the Model folder beside the test assembly,
        // with _Query as the root query type. The invalid class is registered as the only custom
        // API.
        services.AddGraphQLServices(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Model"), "*.hbm.xml"),
            typeof(_Query), [typeof(MainDbContext)], [api]);
        using var provider = services.BuildServiceProvider();

        // Only the resolution of ISchema is inside ThrowsAny, so registration and
        // BuildServiceProvider must succeed. The signature is rejected only when the schema is
        // built.
        var exception = Assert.ThrowsAny<Exception>(() => provider.GetRequiredService<ISchema>());
        Assert.Equal(error, $"{exception.GetType().Name}: {exception.Message}");
    }

    /// <summary>
    /// A query whose method returns nothing.
    /// </summary>
    [ApiClass]
    public class VoidQuery
    {
        [Api]
        public void Touch()
        {
        }
    }

    /// <summary>
    /// The batching shape, taking all parent entities and returning a value for each, used as a
    /// mutation.
    /// </summary>
    [ApiClass]
    public class BatchingMutation
    {
        [Api(RequestType = RequestType.Mutation)]
        public Task<IDictionary<ICustomer, int>> Count(IEnumerable<ICustomer> customers) => throw new NotImplementedException();
    }

    /// <summary>
    /// Two entity parameters, where one is the limit.
    /// </summary>
    [ApiClass]
    public class TwoEntities
    {
        [Api]
        public int Count(ICustomer customer, IOrder order) => 0;
    }

    [ApiClass]
    public class TwoInputs
    {
        /// <summary>
        /// Two argument types that each serve as the input of other mutations; the message reports
        /// the rejection under the method name Move.
        /// </summary>
        [Api(RequestType = RequestType.Mutation)]
        public void Move(MoveCustomerArgument input, CancelOrderArgument other)
        {
        }
    }

    [ApiClass]
    public class PlainInput
    {
        /// <summary>
        /// A mutation whose only input is a plain string instead of an argument type.
        /// </summary>
        [Api(RequestType = RequestType.Mutation)]
        public void Move(string city)
        {
        }
    }

    /// <summary>
    /// Two mutations of the same name with different inputs. The second registration fails, and the
    /// message names the class by its nested name with '+'.
    /// </summary>
    [ApiClass]
    public class SameName
    {
        [Api(RequestType = RequestType.Mutation)]
        public List<IOrder> Ship(CancelOrderArgument input) => [];

        [Api(RequestType = RequestType.Mutation)]
        public List<IOrder> Ship(ShipOrdersArgument input) => [];
    }
}
