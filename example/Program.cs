using Briraria.Platform.GraphQL.Services.Configuration;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.FullText;
using Shop;
using Stubs.Blob;

// The example back end: the shop model on SQLite (shop.db beside the program), answering POST /graphql.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddShop($"Data Source={Path.Combine(AppContext.BaseDirectory, "shop.db")}",
    builder.Configuration.GetSection("FullText").Get<FullTextOption>());
// The blob store stand-in keeps the files of the handle fields in the folder of the setting Blob:Folder.
builder.Services.AddSingleton<IBusinessBlobApi>(new FolderBusinessBlobApi(
    Path.Combine(AppContext.BaseDirectory, builder.Configuration["Blob:Folder"] ?? "blobs")));
builder.Services.AddDataLoadersConfiguration(builder.Configuration, "DataLoaders");
builder.Services.Configure<GraphQLOptions>(builder.Configuration.GetSection("GraphQL"));
builder.Services.AddSingleton<IGraphQLStandardMutationEvents, MutationEventsLog>();
builder.Services.AddSingleton<IGraphQLCustomMutationEvents, MutationEventsLog>();
builder.Services.AddControllers();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
    ShopServices.CreateDatabase(scope.ServiceProvider);
app.MapControllers();
app.Run();
