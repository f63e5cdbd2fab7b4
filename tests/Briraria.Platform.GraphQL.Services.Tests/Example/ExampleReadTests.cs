/*
 * Checks the schema the example back end builds and its plain reads by running GraphQL requests
 * and comparing the answers. Each test gets its own ShopBackend, which is disposed along with the
 * test class. The introspection test serializes the result with the executor's registered
 * serializer, parses the JSON and compares sorted name lists. It derives the expected root field
 * names from the entity names. The other tests hand a request and its expected JSON to
 * AssertResultAsync.
 */
using System.Text.Json;
using GraphQL;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Example;

/// <summary>
/// The example back end: the schema built from its model (R1), a root list (R2) and get by primary key (R6).
/// </summary>
public sealed class ExampleReadTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test runs on a backend of its own and no
    /// test sees another's data.
    /// </summary>
    private readonly ShopBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    [Fact]
    public async Task Introspection_GivesTheModelsInterfacesObjectTypesAndRootFields()
    {
        var result = await _backend.Executor.ExecuteAsync("""
            { __schema { types { name kind } queryType { fields { name } } mutationType { fields { name } } }
              vip: __type(name: "VipCustomer") { interfaces { name } } }
            """);
        var json = _backend.Executor.ServiceProvider.GetRequiredService<IGraphQLTextSerializer>().Serialize(result);
        var data = JsonDocument.Parse(json).RootElement.GetProperty("data");
        var schema = data.GetProperty("__schema");
        // Sorting ordinally makes the comparison independent of the order the server lists types
        // in; under it capitals come before the underscore, so "IVipCustomer" precedes
        // "_IAddress".
        string[] Names(JsonElement list, string? kind = null) => [.. list.EnumerateArray()
            .Where(t => kind == null || t.GetProperty("kind").GetString() == kind).Select(t => t.GetProperty("name").GetString()!)
            .Order(StringComparer.Ordinal)];

        Assert.Equal(["IAddress", "ICustomer", "ICustomerCard", "ICustomerLoyalty", "IMutationPayload", "INote", "INoteTargetPolymorphic",
            "IOrder", "IOrderLine", "IVipCustomer", "_IAddress", "_ICustomer", "_ICustomerCard", "_INote", "_IOrder", "_IOrderLine",
            "_IVipCustomer"], Names(schema.GetProperty("types"), "INTERFACE"));
        // A superset check, since the schema may hold other object types besides these.
        Assert.Superset(new HashSet<string> { "Address", "Customer", "CustomerCard", "Note", "Order", "OrderLine", "VipCustomer",
            "OrderPagedConnection", "OrderCursoredConnection" }, Names(schema.GetProperty("types"), "OBJECT").ToHashSet());
        Assert.Equal(["ICustomer", "ICustomerLoyalty", "INoteTargetPolymorphic", "IVipCustomer", "_ICustomer", "_IVipCustomer"],
            Names(data.GetProperty("vip").GetProperty("interfaces")));
        string[] entities = ["Customer", "VipCustomer", "CustomerCard", "Order", "OrderLine", "Note"];
        // Each entity gives four root fields; for example, Customer gives customers, customersPg,
        // customersCr and getCustomer. The extra queries are appended before sorting.
        Assert.Equal([.. entities.SelectMany(e => new[] { $"{Plural(e)}", $"{Plural(e)}Pg", $"{Plural(e)}Cr", $"get{e}" })
                .Concat(["ordersAboveTotal", "ordersAboveTotalPg", "ordersAboveTotalCr"])
                .Concat(["ordersSince", "ordersSincePg", "ordersSinceCr", "customersInCity", "sales"]).Order(StringComparer.Ordinal)],
            Names(schema.GetProperty("queryType").GetProperty("fields")));
        Assert.Equal([.. entities.SelectMany(e => new[] { $"create{e}", $"update{e}", $"delete{e}" })
                .Concat(["cancelOrder", "moveCustomer", "discountOrder", "shipOrders"]).Order(StringComparer.Ordinal)],
            Names(schema.GetProperty("mutationType").GetProperty("fields")));
    }

    /// <summary>
    /// Lowercases the first letter and appends s, so "OrderLine" gives "orderLines"; an empty name
    /// would throw on the index.
    /// </summary>
    private static string Plural(string entity) => $"{char.ToLowerInvariant(entity[0])}{entity[1..]}s";

    [Fact]
    public Task RootList_GivesEveryRecordInKeyOrder() => _backend.AssertResultAsync(
        "{ customers { __typename id name email tags address { city } } }",
        """
        {"data":{"customers":[
          {"__typename":"Customer","id":1,"name":"Ann Lee","email":"ann@example.com","tags":["Regular","Newsletter"],"address":{"city":"Oslo"}},
          {"__typename":"Customer","id":2,"name":"Bob Stone","email":null,"tags":[],"address":null},
          {"__typename":"VipCustomer","id":3,"name":"Cleo Park","email":"cleo@example.com","tags":["Wholesale"],"address":{"city":"Bergen"}}]}}
        """);

    /// <summary>
    /// An unknown key, 99 here, answers null rather than an error.
    /// </summary>
    [Fact]
    public Task GetByPK_GivesTheRecordOrNull() => _backend.AssertResultAsync(
        "{ getCustomer(id: 3) { __typename name ... on VipCustomer { discount } } getOrder(id: 2) { number total } missing: getCustomer(id: 99) { id } }",
        """
        {"data":{"getCustomer":{"__typename":"VipCustomer","name":"Cleo Park","discount":0.15},"getOrder":{"number":"A-1002","total":8},"missing":null}}
        """);
}
