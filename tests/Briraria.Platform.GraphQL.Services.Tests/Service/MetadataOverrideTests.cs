/*
 * Registers IMetadataOverrideService implementations with the backend and checks, by
 * introspection, how they change the built schema. Override answers for one entity interface and
 * one property, and returns null for everything else, which leaves the other entities as they
 * were. One test makes Note read-only and hides Customer's Email. The other gives Note two
 * accesses and expects the schema build to fail.
 */
using System.Text.Json;
using Briraria.Platform.GraphQL.Services.Tests.Example;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Services.ApiAccessConfigurator;
using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Service;

/// <summary>
/// S7: IMetadataOverrideService in the services changes the API access that the model gives.
/// </summary>
public class MetadataOverrideTests
{
    [Fact]
    public async Task OverriddenApiAccess_ChangesTheSchema()
    {
        // Email is hidden on Shop.ICustomer only; the VipCustomer type is checked below as well
        // and loses it too.
        using var backend = new ShopBackend(services => services.AddSingleton<IMetadataOverrideService>(
            new Override("Shop.INote", "Shop.ICustomer", "Email", HbmClassApiAccess.Read, HbmPropertyApiAccess.None)));

        var result = await backend.Executor.ExecuteAsync("""
            { __schema { queryType { fields { name } } mutationType { fields { name } } }
              customer: __type(name: "Customer") { fields { name } } vip: __type(name: "VipCustomer") { fields { name } } }
            """);

        var data = JsonDocument.Parse(backend.Executor.ServiceProvider.GetRequiredService<IGraphQLTextSerializer>().Serialize(result))
            .RootElement.GetProperty("data");
        // Collects the field names of an introspected type from its fields array.
        string[] Names(JsonElement type) => [.. type.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("name").GetString()!)];
        var schema = data.GetProperty("__schema");
        Assert.Contains("notesPg", Names(schema.GetProperty("queryType")));
        // Read access removes every mutation ending in Note, yet the paged query notesPg stays;
        // other entities, such as Order, keep their mutations.
        Assert.DoesNotContain(Names(schema.GetProperty("mutationType")), name => name.EndsWith("Note"));
        Assert.Contains("createOrder", Names(schema.GetProperty("mutationType")));
        Assert.DoesNotContain("email", Names(data.GetProperty("customer")));
        Assert.DoesNotContain("email", Names(data.GetProperty("vip")));
        Assert.Contains("name", Names(data.GetProperty("vip")));
    }

    [Fact]
    public void AnAccessOverriddenTwice_StopsTheSchemaBuild()
    {
        using var backend = new ShopBackend(services =>
        {
            // Two services both give an access for Note, with different values.
            services.AddSingleton<IMetadataOverrideService>(new Override("Shop.INote", null, null, HbmClassApiAccess.Read, null));
            services.AddSingleton<IMetadataOverrideService>(new Override("Shop.INote", null, null, HbmClassApiAccess.None, null));
        });

        // The schema is built when ISchema is first resolved, so the conflict surfaces here and
        // not when the backend is created.
        var exception = Assert.Throws<InvalidOperationException>(() => backend.Executor.ServiceProvider.GetRequiredService<ISchema>());
        Assert.Equal("Note.ApiAccess must be configured once", exception.Message);
    }

    private sealed class Override(string entity, string? owner, string? property, HbmClassApiAccess? entityAccess,
        HbmPropertyApiAccess? propertyAccess) : IMetadataOverrideService
    {
        /// <summary>
        /// Matches the entity by the full name of its C# interface, such as "Shop.INote".
        /// </summary>
        public HbmClassApiAccess? GetEntityApiAccess(string csInterfaceFullName, HbmClassApiAccess current) =>
            csInterfaceFullName == entity ? entityAccess : null;

        /// <summary>
        /// Both the owning interface and the property name must match; a null owner or property
        /// matches no real property name.
        /// </summary>
        public HbmPropertyApiAccess? GetPropertyApiAccess(string csInterfaceFullName, string propertyName, HbmPropertyApiAccess current) =>
            csInterfaceFullName == owner && propertyName == property ? propertyAccess : null;
    }
}
