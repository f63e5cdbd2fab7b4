/*
 * Checks that the example model's mapping files become the metadata and GraphQL adapters the
 * schema is built from, whether they are read from a folder or from a package folder. Each test
 * finds its input first. That is either the example model, reached by walking up to the repository
 * root, or a temporary file or package tree that the test writes itself and removes in a finally
 * block. The GraphQL adapter is built in two steps: its Metadata is built before the adapter. The
 * assertions then read the entity, extension, component, enum and saved-query lists, and they rely
 * on the order of those lists.
 */
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.GraphQL.TypeAdapters;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Metadata;

/// <summary>
/// Reads the example model (example/Model/*.hbm.xml) into the adapters that the schema is built from.
/// </summary>
public class MetadataAdapterTests
{
    /// <summary>
    /// Resolved once, when the class is first used. If no ancestor of the output folder holds
    /// Backend.slnx, the walk reaches a null Parent and the next loop test throws.
    /// </summary>
    internal static readonly string ModelFolder = Path.Combine(FindRepositoryRoot(), "example", "Model");

    private static string FindRepositoryRoot()
    {
        // Starts at the folder of the test binaries and goes up one parent at a time until a
        // folder contains Backend.slnx.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder!.FullName, "Backend.slnx")))
            folder = folder.Parent;
        return folder.FullName;
    }

    /// <summary>
    /// Gives one "Name:Kind" string per API property, in the order of GqlAvailableApiProperties.
    /// The kind is the adapter's class name without the PropertyAdapter suffix, so a
    /// GqlSimplePropertyAdapter named Name gives "Name:GqlSimple".
    /// </summary>
    private static string[] PropertyKinds(GqlTypeWithPropertiesAdapter type) =>
        type.GqlAvailableApiProperties.Select(p => $"{p.Name}:{p.GetType().Name.Replace("PropertyAdapter", "")}").ToArray();

    [Fact]
    public void ExampleModel_GivesItsEntitiesKeysPropertyKindsExtensionComponentEnumsAndSavedQuery()
    {
        var gql = new GqlMetadataAdapter(Directory.GetFiles(ModelFolder, "*.hbm.xml"));
        // The metadata must be built before the adapter's own Build, which here gets a default
        // factory service with an empty list.
        gql.Metadata.Build();
        gql.Build(new GqlFactoryDefaultService([]));

        // The index lookups below depend on this order: 0 is Customer, 1 VipCustomer, 3 Order and
        // 5 Note.
        Assert.Equal(["Customer", "VipCustomer", "CustomerCard", "Order", "OrderLine", "Note"], gql.AllEntities.Select(e => e.Name));
        var customer = gql.AllEntities[0];
        // VipCustomer's base is the Customer adapter itself. Its own property list, checked below,
        // holds only the Discount property it adds.
        Assert.Same(customer, gql.AllEntities[1].BaseEntity);
        Assert.Equal(["Id"], customer.GqlPK.Properties.Select(p => p.Name));
        Assert.Equal(["Name:GqlSimple", "Email:GqlSimple", "Tags:GqlSimple", "Photo:GqlSimple", "Address:GqlComponent",
            "Orders:GqlSet", "Card:GqlOneToOne", "BigOrders:GqlHqlQuery", "LoyaltyPoints:GqlSimple"], PropertyKinds(customer));
        Assert.Equal(["Discount:GqlSimple"], PropertyKinds(gql.AllEntities[1]));
        Assert.Contains("Customer:GqlManyToOne", PropertyKinds(gql.AllEntities[3]));
        Assert.Contains("Target:GqlManyToAny", PropertyKinds(gql.AllEntities[5]));

        // Assert.Single also proves there is exactly one extension, and that it targets only
        // Customer.
        Assert.Equal([customer], Assert.Single(gql.AllExtensions).Targets);
        Assert.Equal(["City:GqlSimple", "Street:GqlSimple", "Zip:GqlSimple"], PropertyKinds(Assert.Single(gql.AllComponentClasses)));
        // OrderStatus is a plain enum and CustomerTags a flags enum.
        Assert.Equal([("OrderStatus", false), ("CustomerTags", true)], gql.AllEnums.Select(e => (e.Name, e.IsFlags)));
        var query = Assert.Single(gql.AllHqlQueryAdapters);
        Assert.Equal(("OrdersAboveTotal", "Order"), (query.Name, query.GqlEntityAdapter.Name));
        Assert.Equal([("minTotal", typeof(decimal))], query.Arguments);
    }

    /// <summary>
    /// Each mapping names something the file does not define: a class Customer, reported qualified
    /// by the mapping's namespace as Test.Customer, and a type Money. Build must throw a
    /// BuildSchemaException whose message carries that name.
    /// </summary>
    [Theory]
    [InlineData("""<many-to-one name="Customer" class="Customer" />""", "Test.Customer")]
    [InlineData("""<property name="Total" type="Money" />""", "Money")]
    public void MappingError_IsReported(string property, string named)
    {
        // A unique file name, so that concurrent runs do not overwrite each other's mapping.
        var path = Path.Combine(Path.GetTempPath(), $"metadata-test-{Guid.NewGuid():N}.hbm.xml");
        File.WriteAllText(path, $"""
            <hibernate-mapping namespace="Test" data-context="Main">
              <class name="Order"><id name="Id" type="Int64" />{property}</class>
            </hibernate-mapping>
            """);
        try
        {
            Assert.Contains(named, Assert.Throws<BuildSchemaException>(new MetadataAdapter([path]).Build).Message);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void PackageConstructor_ReadsTheMappingFilesOfThePackage()
    {
        // Lays out a package cache as root/shop.model/1.2.0/content, with the package id in lower
        // case, and copies only Shop.hbm.xml into it.
        var packages = Path.Combine(Path.GetTempPath(), $"metadata-test-packages-{Guid.NewGuid():N}");
        var contentFolder = Path.Combine(packages, "shop.model", "1.2.0", "content");
        Directory.CreateDirectory(contentFolder);
        File.Copy(Path.Combine(ModelFolder, "Shop.hbm.xml"), Path.Combine(contentFolder, "Shop.hbm.xml"));
        // The previous value is kept so the finally block can restore it for the tests that
        // follow.
        var previous = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
        try
        {
            Environment.SetEnvironmentVariable("NUGET_PACKAGES", packages);
            var metadata = new MetadataAdapter("Shop.Model", "1.2.0");
            metadata.Build();

            // The single copied file yields all six entities, the same count as the folder test.
            Assert.Equal(6, metadata.AllEntities.Count());
        }
        finally
        {
            Environment.SetEnvironmentVariable("NUGET_PACKAGES", previous);
            Directory.Delete(packages, true);
        }
    }
}
