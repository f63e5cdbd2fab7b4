/*
 * Checks value equality of deserialized requests: identical variables written in a different key
 * order compare equal with equal hash codes, while one changed value breaks equality.
 */
using System.Text.Json;
using Briraria.Platform.GraphQL.Services.Web;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Web;

public class GraphQLRequestTests
{
    /// <summary>
    /// Web defaults let the lower-case keys "query" and "variables" bind to the request's
    /// properties.
    /// </summary>
    private static GraphQLRequest Read(string json) =>
        JsonSerializer.Deserialize<GraphQLRequest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    [Fact]
    public void RequestsWithVariablesInOtherKeyOrderAreEqualAndDifferOnAValue()
    {
        var a = Read("""{"query":"query($a:Int,$b:String){x}","variables":{"a":1,"b":"two"}}""");
        var b = Read("""{"query":"query($a:Int,$b:String){x}","variables":{"b":"two","a":1}}""");
        var c = Read("""{"query":"query($a:Int,$b:String){x}","variables":{"b":"two","a":2}}""");

        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, c);
    }
}
