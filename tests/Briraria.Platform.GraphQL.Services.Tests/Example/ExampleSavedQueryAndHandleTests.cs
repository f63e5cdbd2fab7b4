/*
 * Runs saved queries, handle fields and handle assignments on ShopBackend, with IBusinessBlobApi
 * served from a temporary folder that each test class instance owns. Keep places files in that
 * folder before a request: uploads go under uploads/, and stored photos go under ICustomer/Photo/
 * followed by the customer's key. Tests then compare the answer JSON, and for writes also the
 * folder's files. Photo builds the serialized descriptor a photo field should answer, and Replace
 * splices it into the expected JSON.
 */
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.HandleSources;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Blob;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Example;

/// <summary>
/// Saved queries and query properties with arguments (R15), handle fields (R19) and handle assignment (W11) on the
/// example back end, its files kept by the blob store stand-in in a folder of the test's own.
/// </summary>
public sealed class ExampleSavedQueryAndHandleTests : IDisposable
{
    /// <summary>
    /// Each instance gets a new folder with a unique name, and Dispose deletes it with everything
    /// in it, so kept and stored files never carry over to another test.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("shop-blobs-");

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>
    /// The caller's configure runs after the folder blob API is registered, so a test can add
    /// services such as handle source serializers next to it.
    /// </summary>
    private ShopBackend Backend(Action<IServiceCollection>? configure = null) => new(services =>
    {
        services.AddSingleton<IBusinessBlobApi>(new FolderBusinessBlobApi(_folder.FullName));
        configure?.Invoke(services);
    });

    private string FileOf(string relativePath) => Path.Combine(_folder.FullName, relativePath);

    private void Keep(string relativePath, string content)
    {
        // WriteAllText needs the folders to exist, so "ICustomer/Photo/1" first creates
        // ICustomer/Photo.
        Directory.CreateDirectory(Path.GetDirectoryName(FileOf(relativePath))!);
        File.WriteAllText(FileOf(relativePath), content);
    }

    /// <summary>The download descriptor of a customer's photo.</summary>
    private static string Photo(long id) =>
        new BlobLoadClientHandle { InterfaceName = "ICustomer", Path = "Photo", PKValues = [id] }.Serialize();

    [Fact]
    public async Task SavedQueryAndQueryProperty_FilterByTheArgumentOfEachField()
    {
        using var backend = Backend();
        // With order totals of 42.5, 8 and 310, minTotal 40 keeps A-1001 and C-2001, 300 keeps
        // C-2001, and 5 keeps all three; firstLine with minQuantity 3 gives null.
        await backend.AssertResultAsync("""
            { a: ordersAboveTotal(minTotal: 40) { number } b: ordersAboveTotalPg(minTotal: 300) { totalCount items { number } }
              c: ordersAboveTotalCr(minTotal: 5) { totalCount }
              getCustomer(id: 1) { bigOrders(minTotal: 40) { number } bigOrdersPg(minTotal: 1) { totalCount } bigOrdersCr(minTotal: 50) { totalCount } }
              getOrder(id: 1) { d: firstLine(minQuantity: 2) { product } e: firstLine(minQuantity: 3) { product } } }
            """, """
            {"data":{"a":[{"number":"A-1001"},{"number":"C-2001"}],"b":{"totalCount":1,"items":[{"number":"C-2001"}]},"c":{"totalCount":3},
              "getCustomer":{"bigOrders":[{"number":"A-1001"}],"bigOrdersPg":{"totalCount":2},"bigOrdersCr":{"totalCount":0}},
              "getOrder":{"d":{"product":"Tea"},"e":null}}}
            """);
    }

    [Fact]
    public async Task HandleField_GivesTheDescriptorOfAKeptFileAndNullWithoutOne()
    {
        using var backend = Backend();
        Keep("ICustomer/Photo/1", "ann");
        // Only customer 1 has a kept file, so customers 2 and 3 answer null.
        await backend.AssertResultAsync("{ customers { id photo } }",
            """{"data":{"customers":[{"id":1,"photo":"PHOTO1"},{"id":2,"photo":null},{"id":3,"photo":null}]}}""".Replace("PHOTO1", Photo(1)));
    }

    [Fact]
    public async Task HandleAssignment_StoresAnUploadOrTheFileOfAClientHandle()
    {
        using var backend = Backend();
        Keep("uploads/dan.jpg", "dan");
        Keep("ICustomer/Photo/1", "ann");
        // A plain name such as "dan.jpg" is taken from uploads/, while "handle#" followed by a
        // descriptor takes the file that descriptor points to, here customer 1's photo.
        await backend.AssertResultAsync("""
            mutation { a: createCustomer(input: {data: {name: "Dan", tags: [], loyaltyPoints: 0, photo: "dan.jpg"}}) { success data { id photo } }
              b: updateCustomer(input: {data: {id: 2, photo: "handle#PHOTO1"}}) { success data { photo } } }
            """.Replace("PHOTO1", Photo(1)), """
            {"data":{"a":{"success":true,"data":{"id":4,"photo":"PHOTO4"}},"b":{"success":true,"data":{"photo":"PHOTO2"}}}}
            """.Replace("PHOTO4", Photo(4)).Replace("PHOTO2", Photo(2)));
        // Both files now hold the source contents: Dan's upload for new customer 4, and Ann's
        // photo copied to customer 2.
        Assert.Equal(("dan", "ann"), (File.ReadAllText(FileOf("ICustomer/Photo/4")), File.ReadAllText(FileOf("ICustomer/Photo/2"))));
    }

    [Theory]
    [InlineData("handle#not-a-handle", "GraphQL Request Error")]
    [InlineData("missing.jpg", "No file missing.jpg to store.")]
    public async Task UnknownHandle_FailsTheMutationAndSavesNothing(string photo, string message)
    {
        using var backend = Backend();
        await backend.AssertResultAsync("""
            mutation { updateCustomer(input: {data: {id: 2, name: "Bobby", photo: "PHOTO"}}) { success message } }
            """.Replace("PHOTO", photo),
            """{"data":{"updateCustomer":{"success":false,"message":"MESSAGE"}}}""".Replace("MESSAGE", message));
        // Customer 2 still has the old name and no photo, so the name change in the failed
        // mutation was not saved either.
        await backend.AssertResultAsync("{ getCustomer(id: 2) { name photo } }", """{"data":{"getCustomer":{"name":"Bob Stone","photo":null}}}""");
    }

    [Fact]
    public async Task NullHandle_RemovesTheFile()
    {
        using var backend = Backend();
        Keep("ICustomer/Photo/1", "ann");
        // Assigning null clears the field and deletes the stored file.
        await backend.AssertResultAsync("mutation { updateCustomer(input: {data: {id: 1, photo: null}}) { success data { photo } } }",
            """{"data":{"updateCustomer":{"success":true,"data":{"photo":null}}}}""");
        Assert.False(File.Exists(FileOf("ICustomer/Photo/1")));
    }

    [Fact]
    public async Task FailedMutation_LeavesNoFileForALaterSaveOfTheRequest()
    {
        using var backend = Backend();
        Keep("uploads/fay.jpg", "fay");
        await backend.AssertResultAsync("""
            mutation { a: createCustomer(input: {data: {name: "Fay", tags: [], loyaltyPoints: 0, photo: "fay.jpg", orders: [{attachOrder: {id: 99}}]}}) { success }
              b: updateCustomer(input: {data: {id: 2, name: "Bob"}}) { success } }
            """, """{"data":{"a":{"success":false},"b":{"success":true}}}""");
        // Mutation a fails on order 99, while b in the same request succeeds and saves. No
        // ICustomer folder exists afterwards, so that later save never stored a's upload.
        Assert.False(Directory.Exists(FileOf("ICustomer")));
    }

    [Fact]
    public async Task HandleSourceSerializer_AnswersTheSourceItAloneClaims()
    {
        const string query = """mutation { createCustomer(input: {data: {name: "Dan", tags: [], loyaltyPoints: 0, photo: "dan.jpg"}}) { data { photo } } }""";
        Keep("uploads/dan.jpg", "dan");
        // With one UploadSerializer, which claims FileIdSource, the new photo is answered by its
        // text instead of a descriptor. Registered twice, two serializers claim the same source
        // and the request throws instead.
        using (var backend = Backend(services => services.AddSingleton<IHandleSourceSerializer, UploadSerializer>()))
            await backend.AssertResultAsync(query, """{"data":{"createCustomer":{"data":{"photo":"upload dan.jpg"}}}}""");
        using (var backend = Backend(services => services.AddSingleton<IHandleSourceSerializer, UploadSerializer>()
                   .AddSingleton<IHandleSourceSerializer, UploadSerializer>()))
            Assert.Equal(Properties.Resources.AmbigiousCall,
                (await Assert.ThrowsAsync<InvalidOperationException>(() => backend.Executor.ExecuteAsync(query, null))).Message);
    }

    private sealed class UploadSerializer : IHandleSourceSerializer
    {
        /// <summary>
        /// SerializeAsync casts without checking, so its cast holds only for sources this method
        /// accepted.
        /// </summary>
        public bool CanSerialize(IHandleSource source) => source is FileIdSource;

        public Task<string> SerializeAsync(IHandleSource source) => Task.FromResult("upload " + ((FileIdSource)source).FileId);
    }
}
