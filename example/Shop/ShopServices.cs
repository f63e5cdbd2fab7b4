using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.Storage.FullText;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Thinktecture;

namespace Shop;

public static class ShopServices
{
    /// <summary>
    /// Registers the shop's GraphQL schema (built from Model/*.hbm.xml beside the assembly) and its data context
    /// on the SQLite database of <paramref name="connectionString"/>, with full-text search in batches of
    /// <paramref name="fullText"/> (default sizes when null).
    /// </summary>
    public static IServiceCollection AddShop(this IServiceCollection services, string connectionString,
        FullTextOption? fullText = null)
    {
        services.AddDbContext<MainDbContext>(options => options.UseSqlite(connectionString).AddRowNumberSupport());
        services.AddGraphQLServices(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Model"), "*.hbm.xml"),
            typeof(_Query), [typeof(MainDbContext)], [typeof(ShopApi)], CustomArguments, fullText: fullText ?? new FullTextOption());
        services.AddDefaultGraphQLErrorInfoProvider();
        return services;
    }

    /// <summary>
    /// The custom arguments: tag of the root list customers and minQuantity of Order.lines; the resolvers read their
    /// values from the user data.
    /// </summary>
    public static readonly CustomArgumentInfo[] CustomArguments =
    [
        new() { Name = "tag", ArgumentType = typeof(CustomerTags?), Fields = ["customers"], UserDataKey = CustomersTag,
            Description = "Only the customers with this tag." },
        new() { Name = "minQuantity", ArgumentType = typeof(int?), Fields = ["lines"], Owner = "IOrder", UserDataKey = LinesMinQuantity,
            Description = "Only the lines of at least this quantity." },
    ];

    public const string CustomersTag = "Shop.Customers.Tag";
    public const string LinesMinQuantity = "Shop.Order.Lines.MinQuantity";

    /// <summary>
    /// Creates the database if it does not exist yet, with a few customers, orders, a card and notes.
    /// </summary>
    public static void CreateDatabase(IServiceProvider services)
    {
        var db = services.GetRequiredService<MainDbContext>();
        if (!db.Database.EnsureCreated())
            return;

        var ann = new Customer
        {
            Id = 1, Name = "Ann Lee", Email = "ann@example.com", Tags = CustomerTags.Regular | CustomerTags.Newsletter,
            LoyaltyPoints = 120, Address = new Address { City = "Oslo", Street = "Main St 1", Zip = "0150" },
            Card = new CustomerCard { Id = 1, CardNumber = "4000-0001" },
        };
        var bob = new Customer { Id = 2, Name = "Bob Stone", Tags = CustomerTags.None };
        var cleo = new VipCustomer
        {
            Id = 3, Name = "Cleo Park", Email = "cleo@example.com", Tags = CustomerTags.Wholesale, LoyaltyPoints = 900,
            Discount = 0.15m, Address = new Address { City = "Bergen", Street = "Harbour 7", Zip = "5003" },
        };
        ann.Orders =
        [
            new Order
            {
                Id = 1, Number = "A-1001", Date = new DateTime(2024, 1, 10), Status = OrderStatus.Paid, Total = 42.5m,
                Lines = [new OrderLine { Id = 1, Product = "Tea", Quantity = 2, Price = 12.5m }, new OrderLine { Id = 2, Product = "Cup", Quantity = 1, Price = 17.5m }],
            },
            new Order
            {
                Id = 2, Number = "A-1002", Date = new DateTime(2024, 2, 3), Status = OrderStatus.New, Total = 8m,
                Lines = [new OrderLine { Id = 3, Product = "Biscuits", Quantity = 4, Price = 2m }],
            },
        ];
        cleo.Orders =
        [
            new Order
            {
                Id = 3, Number = "C-2001", Date = new DateTime(2024, 2, 20), Status = OrderStatus.Shipped, Total = 310m,
                Lines = [new OrderLine { Id = 4, Product = "Teapot", Quantity = 2, Price = 155m }],
            },
        ];
        db.AddRange(ann, bob, cleo,
            new Note { Id = 1, Text = "Prefers e-mail", TargetType = nameof(Customer), TargetId = 1 },
            new Note { Id = 2, Text = "Gift wrap", TargetType = nameof(Order), TargetId = 3 });
        db.SaveChanges();
    }
}
