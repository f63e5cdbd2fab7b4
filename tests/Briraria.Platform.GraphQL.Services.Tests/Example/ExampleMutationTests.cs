/*
 * Each test builds its own ShopBackend so that it starts from the seeded data. It runs a mutation
 * document and usually follows it with a query that checks what was stored. Options and extra
 * services go in through the backend's service callback, for example GraphQLOptions flags or the
 * event handlers. The events test registers one EventLog under both event interfaces, so standard
 * and custom mutation events land in one list in the order they were raised.
 */
using Briraria.Platform.GraphQL.Services.Configuration;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Example;

/// <summary>
/// The standard mutations of the example back end (create, update, delete with nested actions, components,
/// polymorphic links), their payload, options, errors and events.
/// </summary>
public sealed class ExampleMutationTests
{
    [Fact]
    public async Task Create_CreatesTheSetItemsAndTheManyToOneAndAttachesExistingItems()
    {
        // New ids follow the seeded ones: the created customer gets 4 and its new order gets 4.
        // The nested VIP created in the next field gets 5, because the fields run in order after
        // customer 4 exists. The attached order 2 keeps its id and its Biscuits line.
        using var backend = new ShopBackend();
        await backend.AssertResultAsync("""
            mutation {
              createCustomer(input: {data: {name: "Dan", tags: [], loyaltyPoints: 5, orders: [
                {createOrder: {number: "D-1", date: "2024-05-01T00:00:00Z", status: New, total: 3.5, lines: [{createOrderLine: {product: "Pen", quantity: 2, price: 1.75}}]}},
                {attachOrder: {id: 2}}]}}) { success data { id tags orders { id number lines { product } } } }
              createOrder(input: {data: {number: "E-1", date: "2024-05-01T00:00:00Z", status: Paid, total: 1,
                customer: {createVipCustomer: {name: "Eve", tags: [Regular], loyaltyPoints: 0, discount: 0.1}}}}) {
                success data { number customer { __typename id name } } }
            }
            """, """
            {"data":{
              "createCustomer":{"success":true,"data":{"id":4,"tags":[],"orders":[
                {"id":2,"number":"A-1002","lines":[{"product":"Biscuits"}]},{"id":4,"number":"D-1","lines":[{"product":"Pen"}]}]}},
              "createOrder":{"success":true,"data":{"number":"E-1","customer":{"__typename":"VipCustomer","id":5,"name":"Eve"}}}}}
            """);
    }

    [Fact]
    public async Task Update_AppliesEachCollectionAction()
    {
        using var backend = new ShopBackend();
        await backend.AssertResultAsync("""
            mutation { updateOrder(input: {data: {id: 1, total: 60, lines: [
              {updateOrderLine: {id: 1, quantity: 3}}, {deleteOrderLine: {id: 2}},
              {createOrderLine: {product: "Jam", quantity: 1, price: 4}}, {attachOrderLine: {id: 3, price: 2.5}}]}}) {
              success data { total lines { id product quantity price } } } }
            """, """
            {"data":{"updateOrder":{"success":true,"data":{"total":60,"lines":[
              {"id":1,"product":"Tea","quantity":3,"price":12.5},{"id":3,"product":"Biscuits","quantity":4,"price":2.5},
              {"id":5,"product":"Jam","quantity":1,"price":4}]}}}}
            """);
        await backend.AssertResultAsync("{ getOrder(id: 2) { lines { id } } orderLines { id } }",
            """{"data":{"getOrder":{"lines":[]},"orderLines":[{"id":1},{"id":3},{"id":4},{"id":5}]}}""");
    }

    [Fact]
    public async Task Delete_RemovesTheRecordOfPkAndTheRecordsOfPks()
    {
        using var backend = new ShopBackend();
        // pk deletes one record and pks deletes several in a single call.
        await backend.AssertResultAsync("""
            mutation { a: deleteOrder(input: {pk: {id: 3}}) { success } b: deleteOrderLine(input: {pks: [{id: 1}, {id: 3}]}) { success } }
            """, """{"data":{"a":{"success":true},"b":{"success":true}}}""");
        await backend.AssertResultAsync("{ orders { id } orderLines { id } }",
            """{"data":{"orders":[{"id":1},{"id":2}],"orderLines":[{"id":2}]}}""");
    }

    [Fact]
    public async Task Attach_LinksExistingRecordsAndAppliesTheirData()
    {
        using var backend = new ShopBackend();
        // Attaching links the existing record and also writes the fields given with it: order 3
        // moves to customer 2 and becomes Paid.
        await backend.AssertResultAsync("""
            mutation {
              a: createCustomerCard(input: {data: {cardNumber: "4000-0002", customer: {attachCustomer: {id: 2}}}}) { data { customer { name } } }
              b: updateCustomer(input: {data: {id: 2, orders: [{attachOrder: {id: 3, status: Paid}}]}}) { data { orders { id status } } }
            }
            """, """{"data":{"a":{"data":{"customer":{"name":"Bob Stone"}}},"b":{"data":{"orders":[{"id":3,"status":"Paid"}]}}}}""");
        // Order 3 moved away, so its former customer 3 is left without orders.
        await backend.AssertResultAsync("{ getCustomer(id: 3) { orders { id } } }", """{"data":{"getCustomer":{"orders":[]}}}""");
    }

    [Fact]
    public async Task Component_IsChangedCreatedOrRemoved()
    {
        using var backend = new ShopBackend();
        // a changes only zip and keeps city Oslo. b's customer ends up with zip null, so its
        // address was created from city alone. Setting address to null in c removes the component.
        await backend.AssertResultAsync("""
            mutation {
              a: updateCustomer(input: {data: {id: 1, address: {zip: "0151"}}}) { success }
              b: updateCustomer(input: {data: {id: 2, address: {city: "Lima"}}}) { success }
              c: updateCustomer(input: {data: {id: 3, address: null}}) { success }
            }
            """, """{"data":{"a":{"success":true},"b":{"success":true},"c":{"success":true}}}""");
        await backend.AssertResultAsync("{ customers { address { city zip } } }",
            """{"data":{"customers":[{"address":{"city":"Oslo","zip":"0151"}},{"address":{"city":"Lima","zip":null}},{"address":null}]}}""");
    }

    [Fact]
    public async Task PolymorphicLink_IsSetToAnAttachedOrCreatedTargetOfAnyEntity()
    {
        using var backend = new ShopBackend();
        // The input field under target (order, customer, vipCustomer) chooses the entity of the
        // link. Inside it, attach takes an existing record and create makes a new one.
        await backend.AssertResultAsync("""
            mutation {
              a: createNote(input: {data: {text: "Rush", target: {order: {attachOrder: {id: 2}}}}}) { success }
              b: createNote(input: {data: {text: "Welcome", target: {customer: {createCustomer: {name: "Neo", tags: [], loyaltyPoints: 0}}}}}) { success }
              c: updateNote(input: {data: {id: 1, target: {vipCustomer: {attachVipCustomer: {id: 3}}}}}) { success }
            }
            """, """{"data":{"a":{"success":true},"b":{"success":true},"c":{"success":true}}}""");
        // Note 1 now points at VIP 3, note 2 keeps its seeded Order 3, and the created Welcome
        // customer gets id 4.
        await backend.AssertResultAsync("{ notes { text target { __typename ... on ICustomer { id } ... on IOrder { id } } } }", """
            {"data":{"notes":[{"text":"Prefers e-mail","target":{"__typename":"VipCustomer","id":3}},
              {"text":"Gift wrap","target":{"__typename":"Order","id":3}},{"text":"Rush","target":{"__typename":"Order","id":2}},
              {"text":"Welcome","target":{"__typename":"Customer","id":4}}]}}
            """);
    }

    [Fact]
    public async Task Payload_EchoesTheClientMutationIdAndReadsTheDataBackThroughTheSchema()
    {
        using var backend = new ShopBackend();
        // On success every message field is null. The data is read back as a normal query,
        // including the related orders.
        await backend.AssertResultAsync("""
            mutation { updateVipCustomer(input: {clientMutationId: "m-1", data: {id: 3, discount: 0.3}}) {
              clientMutationId success message messageCode messageData systemMessage data { __typename name discount orders { number } } } }
            """, """
            {"data":{"updateVipCustomer":{"clientMutationId":"m-1","success":true,"message":null,"messageCode":null,"messageData":null,
              "systemMessage":null,"data":{"__typename":"VipCustomer","name":"Cleo Park","discount":0.3,"orders":[{"number":"C-2001"}]}}}}
            """);
    }

    [Theory]
    [InlineData(true, """
        {"data":{"a":{"success":false,"message":"Object not found!","messageCode":"ObjectNotFound",
          "messageData":"{\"EntityNameForUI\":\"OrderLine\",\"Code\":\"ObjectNotFound\"}","data":null},
          "b":{"success":false,"message":"Object not found!","messageCode":"ObjectNotFound",
          "messageData":"{\"EntityNameForUI\":\"Order\",\"Code\":\"ObjectNotFound\"}","data":null},"check":{"data":{"total":42.5}}}}
        """)]
    [InlineData(false, """
        {"data":{"a":{"success":true,"message":null,"messageCode":null,"messageData":null,"data":{"total":5}},
          "b":{"success":true,"message":null,"messageCode":null,"messageData":null,"data":null},"check":{"data":{"total":5}}}}
        """)]
    public async Task NotFoundRecord_FailsTheMutationOrIsSkipped(bool throwNotFound, string expected)
    {
        // Line 4 is not a line of order 1: updated items are looked up among the record's own items.
        using var backend = new ShopBackend(s => s.Configure<GraphQLOptions>(o => o.IsThrowNotFoundEntityError = throwNotFound));
        await backend.AssertResultAsync("""
            mutation {
              a: updateOrder(input: {data: {id: 1, total: 5, lines: [{updateOrderLine: {id: 4, quantity: 9}}]}}) { ...payload }
              b: updateOrder(input: {data: {id: 77, total: 1}}) { ...payload }
              check: updateOrder(input: {data: {id: 1}}) { data { total } }
            }
            fragment payload on UpdateOrderPayload { success message messageCode messageData data { total } }
            """, expected);
    }

    [Theory]
    [InlineData(true, "true")]
    [InlineData(false, "false")]
    public async Task ChangeTrackerOption_KeepsOrDropsWhatAFailedMutationLeftTracked(bool clear, string nextSucceed)
    {
        // The card has no customer, so its save fails; the custom mutation saves what is tracked.
        using var backend = new ShopBackend(s => s.Configure<GraphQLOptions>(o => o.IsClearChangeTracker = clear));
        await backend.AssertResultAsync("""
            mutation {
              a: createCustomerCard(input: {data: {cardNumber: "X"}}) { success }
              b: cancelOrder(input: {clientMutationId: "b", orderId: 2}) { success }
              c: updateCustomer(input: {data: {id: 2, name: "Bo"}}) { success }
            }
            """, """{"data":{"a":{"success":false},"b":{"success":""" + nextSucceed + """},"c":{"success":""" + nextSucceed + "}}}");
    }

    [Theory]
    [InlineData(false, "GraphQL Request Error")]
    [InlineData(true, "An error occurred while saving the entity changes. See the inner exception for details.")]
    public async Task Errors_AreFormattedIntoThePayloadByTheChosenService(bool old, string unexpectedMessage)
    {
        // The flag chooses the service that formats mutation errors. Business errors and the
        // custom OrderShipped error look the same under both services. Only the message of an
        // unexpected error differs, and its full text with the inner SQLite error stays in
        // systemMessage in both cases.
        using var backend = new ShopBackend(s => s.Configure<GraphQLOptions>(o => o.IsOldMutationErrorHandling = old));
        await backend.AssertResultAsync("""
            mutation {
              business: updateOrder(input: {data: {id: 77}}) { success message messageCode messageData }
              unexpected: createCustomerCard(input: {data: {cardNumber: "X"}}) { success message messageCode systemMessage }
              custom: cancelOrder(input: {clientMutationId: "c", orderId: 3}) { clientMutationId success message messageCode messageData }
            }
            """, """
            {"data":{
              "business":{"success":false,"message":"Object not found!","messageCode":"ObjectNotFound","messageData":"{\"EntityNameForUI\":\"Order\",\"Code\":\"ObjectNotFound\"}"},
              "unexpected":{"success":false,"message":"UNEXPECTED","messageCode":null,
                "systemMessage":"An error occurred while saving the entity changes. See the inner exception for details.\nSQLite Error 19: 'FOREIGN KEY constraint failed'."},
              "custom":{"clientMutationId":"c","success":false,"message":"The order C-2001 has been shipped.","messageCode":"OrderShipped","messageData":"{\"Code\":\"OrderShipped\"}"}}}
            """.Replace("UNEXPECTED", unexpectedMessage));
    }

    [Fact]
    public async Task Events_AreRaisedOnStartAndOnSuccessOrFailure()
    {
        var log = new EventLog();
        using var backend = new ShopBackend(s => s.AddSingleton<IGraphQLStandardMutationEvents>(log).AddSingleton<IGraphQLCustomMutationEvents>(log));
        // The document runs straight through the executor so that a request id can be passed. Only
        // the event log is checked, not the response.
        await backend.Executor.ExecuteAsync("""
            mutation {
              a: deleteOrderLine(input: {pks: [{id: 1}, {id: 2}]}) { success } b: updateOrder(input: {data: {id: 77}}) { success }
              c: cancelOrder(input: {clientMutationId: "c", orderId: 2}) { success } d: cancelOrder(input: {clientMutationId: "d", orderId: 3}) { success }
            }
            """, requestId: "r-1");

        // Standard events carry the alias and one bracketed key set per record. Custom events
        // carry the C# method name CancelOrder and no alias. The failures are order 77 not found
        // (ObjectNotFound) and the already shipped order 3 (OrderShipped).
        Assert.Equal(["start deleteOrderLine as a, r-1: IOrderLine [1] [2]", "succeeded", "start updateOrder as b, r-1: IOrder [77]",
            "failed ObjectNotFound", "start CancelOrder, r-1: c", "succeeded", "start CancelOrder, r-1: d", "failed OrderShipped"], log.Events);
    }

    [Fact]
    public async Task UpdateDataInput_IsDescribedAsTheModifications()
    {
        using var backend = new ShopBackend();
        // The description is the entity name followed by fixed text about the modifications.
        await backend.AssertResultAsync("""{ __type(name: "UpdateOrderDataInput") { description } }""",
            """{"data":{"__type":{"description":"Order. Input passing data structure containing modifications."}}}""");
    }

    /// <summary>
    /// One instance implements both interfaces, so a single list records every event in call order.
    /// </summary>
    private sealed class EventLog : IGraphQLStandardMutationEvents, IGraphQLCustomMutationEvents
    {
        public List<string> Events { get; } = [];

        /// <summary>
        /// Each record's key values are joined by commas inside brackets: two deleted lines give
        /// "[1] [2]".
        /// </summary>
        public Task StartOperationAsync(IMiddlewareContext context, GraphQLStandardMutationEventsArgs args) =>
            Add($"start {args.OperationName} as {args.OperationAlias}, {args.RequestId}: {args.EntityInterface.Name} "
                + string.Join(" ", args.KeyValues.Select(keys => $"[{string.Join(", ", keys)}]")));

        /// <summary>
        /// Single throws unless the method has exactly one CancelOrderArgument parameter. That
        /// holds for cancelOrder, the only custom mutation the events test runs.
        /// </summary>
        public Task StartOperationAsync(IMiddlewareContext context, GraphQLCustomMutationEventsArgs args) =>
            Add($"start {args.Method.Name}, {args.RequestId}: {args.Parameters.OfType<Shop.CancelOrderArgument>().Single().ClientMutationId}");

        /// <summary>
        /// The logged code is the same value that appears as messageCode in the payload tests:
        /// ObjectNotFound and OrderShipped.
        /// </summary>
        public Task EndFailedOperationAsync(IMiddlewareContext context, Exception exception) => Add($"failed {exception.GetCode()}");

        public Task EndSuccessfulOperationAsync(IMiddlewareContext context) => Add("succeeded");

        private Task Add(string text)
        {
            Events.Add(text);
            return Task.CompletedTask;
        }
    }
}
