/*
 * Binds the input of the standard mutations. The argument classes pass their bound data on as
 * MutationData and build a payload typed by the entity interface. Each data-class setter stores
 * its value, then registers a node with the property's PropertyInfo and a delegate that casts the
 * untyped entity to the concrete class. Only fields present in the input therefore produce nodes.
 * Keyed data classes find their existing record by Id within the set that Records returns. The
 * containers register nested data under create, attach, update or delete, and the Note.Target
 * container also sets the discriminator TargetType.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Shop;

// The classes that the standard mutations bind their input to: the argument classes _Mutate{Entity}Argument (create and
// update) and _Delete{Entity}Argument, looked up by name; the data classes of the data and key inputs (a data class
// takes the create and the update fields); the containers of the links (one per linked entity: its
// create/attach/update/delete{Entity} fields) and of the many-to-any link Note.Target. Each setter of a data class
// adds the node that the mutation visitor applies to the record. And a log of the mutation events.

public class _MutateCustomerArgument : MutateArgument<CustomerData, ICustomer>;
public class _DeleteCustomerArgument : DeleteArgument<CustomerData, ICustomer>;
public class _MutateVipCustomerArgument : MutateArgument<VipCustomerData, IVipCustomer>;
public class _DeleteVipCustomerArgument : DeleteArgument<VipCustomerData, IVipCustomer>;
public class _MutateCustomerCardArgument : MutateArgument<CustomerCardData, ICustomerCard>;
public class _DeleteCustomerCardArgument : DeleteArgument<CustomerCardData, ICustomerCard>;
public class _MutateOrderArgument : MutateArgument<OrderData, IOrder>;
public class _DeleteOrderArgument : DeleteArgument<OrderData, IOrder>;
public class _MutateOrderLineArgument : MutateArgument<OrderLineData, IOrderLine>;
public class _DeleteOrderLineArgument : DeleteArgument<OrderLineData, IOrderLine>;
public class _MutateNoteArgument : MutateArgument<NoteData, INote>;
public class _DeleteNoteArgument : DeleteArgument<NoteData, INote>;

/// <summary>
/// Create and update share this class; CreatePayload builds a new payload for the entity interface
/// on each call.
/// </summary>
public class MutateArgument<TData, TEntity> : MutationEntityArgument where TData : IMutationEntityData
{
    public TData? Data { get; set; }

    public override IMutationEntityData MutationData => Data!;

    public override MutationPayload CreatePayload() => new MutationPayload<TEntity>();
}

/// <summary>
/// Pk carries the key for a single delete and Pks for several; when Pks is absent, the
/// null-conditional cast leaves MutationDataList null.
/// </summary>
public class DeleteArgument<TData, TEntity> : MutationEntityArgument where TData : IMutationEntityData
{
    public TData? Pk { get; set; }

    public List<TData>? Pks { get; set; }

    public override IMutationEntityData MutationData => Pk!;

    public override IEnumerable<IMutationEntityData> MutationDataList => Pks?.Cast<IMutationEntityData>()!;

    public override MutationPayload CreatePayload() => new MutationPayload<TEntity>();
}

/// <summary>
/// The data of a record of <typeparamref name="TClass"/> (key Id) in the set that <see cref="Records"/> gives.
/// </summary>
public abstract class EntityData<TEntity, TClass> : MutationEntityData<TEntity>
    where TEntity : class where TClass : class, TEntity, new()
{
    public long Id { get; set; }

    /// <summary>
    /// A record with Id 5 gives the key values [5].
    /// </summary>
    public override object[] KeyValues => [Id];

    protected override Type _EntityImplementationType => typeof(TClass);

    /// <summary>
    /// The db argument is ignored; the new() constraint on TClass lets the record be built
    /// directly.
    /// </summary>
    public override object _CreateEntity(IDbContext db) => new TClass();

    /// <summary>
    /// Casts the context to IMain, takes the subclass's set from Records, narrows it with
    /// PKComparerExpression, and returns the first match, or null when none is found. The
    /// QueryContext is built from the middleware context.
    /// </summary>
    public override async Task<object> _FindEntity(IDbContext db, IServiceProvider serviceProvider, IMiddlewareContext baseContextData) =>
        (await Records((IMain)db).Where(PKComparerExpression).FirstOrDefaultAsync(serviceProvider, new QueryContext<TEntity>(baseContextData)))!;

    /// <summary>
    /// Subclasses choose the set: VipCustomerData searches VipCustomers, so an update addressed to
    /// a VIP key is looked up only among VIP customers.
    /// </summary>
    protected abstract IQueryable<TEntity> Records(IMain main);

    /// <summary>
    /// Properties are taken from the interface that declares them, for example
    /// P&lt;ICustomerLoyalty&gt; for LoyaltyPoints.
    /// </summary>
    protected static PropertyInfo P<T>(string name) => typeof(T).GetProperty(name)!;

    /// <summary>
    /// Adapts a typed setter to the node's untyped entity by casting it to TClass, so the node can
    /// only be applied to a TClass record or a subclass of it.
    /// </summary>
    protected void Save<TValue>(PropertyInfo property, TValue value, Action<TClass, TValue> save) =>
        AddPropertyNode<TValue>(property, value, (entity, v) => save((TClass)entity, v));

    /// <summary>
    /// A one-to-many set: updated items are looked up among the record's items, attached ones among all records.
    /// </summary>
    protected void SaveSet<TLinked, TLinkedClass>(PropertyInfo property, IEnumerable<MutationEntityDataContainer>? value,
        Func<TClass, List<TLinkedClass>> items, Func<IMain, IQueryable<TLinked>> records,
        Expression<Func<TEntity, IEnumerable<TLinked>>> navigation) where TLinked : class where TLinkedClass : TLinked
    {
        // A null list adds no node, so leaving the field out of the input leaves the set
        // unchanged; an empty list still adds one.
        if (value != null)
            AddCollectionPropertyNode(property, value, (entity, item) => Link(items((TClass)entity), (TLinkedClass)item),
                db => records((IMain)db), entity => items((TClass)entity).Cast<TLinked>(), navigation);
    }

    // A loaded item is linked before its action runs and again with the others after it.
    private static void Link<T>(List<T> items, T item)
    {
        // Because Link runs twice for a loaded item, the Contains check stops the second call from
        // adding a duplicate.
        if (!items.Contains(item))
            items.Add(item);
    }
}

public abstract class CustomerData<TEntity, TClass> : EntityData<TEntity, TClass>
    where TEntity : class, ICustomer where TClass : Customer, TEntity, new()
{
    /// <summary>
    /// The expression closes over this data object, so it compares against the Id bound from the
    /// input.
    /// </summary>
    public override Expression<Func<TEntity, bool>> PKComparerExpression => c => c.Id == Id;

    public string? Name { get; set { field = value; Save(P<ICustomer>(nameof(ICustomer.Name)), value, (c, v) => c.Name = v!); } }

    public string? Email { get; set { field = value; Save(P<ICustomer>(nameof(ICustomer.Email)), value, (c, v) => c.Email = v); } }

    public CustomerTags? Tags { get; set { field = value; Save(P<ICustomer>(nameof(ICustomer.Tags)), value, (c, v) => c.Tags = v!.Value); } }

    /// <summary>
    /// The handle of the photo's source (the blob handle path is applied by the mutation visitor): an uploaded file's
    /// id, "handle#" + the descriptor of another record's photo, or null to remove the photo.
    /// </summary>
    public string? Photo
    {
        get;
        // Unlike the other fields, the handle node gets a getter of the record's current photo
        // instead of a setter.
        set { field = value; AddHandlePropertyNode(P<ICustomer>(nameof(ICustomer.Photo)), value!, c => ((TClass)c).Photo); }
    }

    public int? LoyaltyPoints
    {
        get;
        // The PropertyInfo comes from ICustomerLoyalty, while the write goes to the concrete
        // TClass, which carries LoyaltyPoints.
        set { field = value; Save(P<ICustomerLoyalty>(nameof(ICustomerLoyalty.LoyaltyPoints)), value, (c, v) => c.LoyaltyPoints = v!.Value); }
    }

    public AddressData? Address
    {
        get;
        set
        {
            field = value;
            // The node gets a factory for a new Address, whose argument is ignored, a setter that
            // assigns the component and a getter that reads the customer's current one.
            AddComponentPropertyNode<Address?>(P<ICustomer>(nameof(ICustomer.Address)), value, _ => new Address(),
                (c, a) => ((TClass)c).Address = a, c => ((TClass)c).Address);
        }
    }

    public List<OrderContainer>? Orders
    {
        get;
        // Existing orders are found in Customer.Orders for update, and in all of IMain.Orders for
        // attach.
        set { field = value; SaveSet<IOrder, Order>(P<ICustomer>(nameof(ICustomer.Orders)), value, c => c.Orders, m => m.Orders, c => c.Orders); }
    }
}

public class CustomerData : CustomerData<ICustomer, Customer>
{
    protected override IQueryable<ICustomer> Records(IMain main) => main.Customers;
}

/// <summary>
/// Inherits every customer field; the constraint TClass : Customer makes VipCustomer a Customer, so
/// customer setters apply to it unchanged.
/// </summary>
public class VipCustomerData : CustomerData<IVipCustomer, VipCustomer>
{
    protected override IQueryable<IVipCustomer> Records(IMain main) => main.VipCustomers;

    public decimal? Discount { get; set { field = value; Save(P<IVipCustomer>(nameof(IVipCustomer.Discount)), value, (c, v) => c.Discount = v!.Value); } }
}

/// <summary>
/// The component Address of a customer.
/// </summary>
public class AddressData : MutationEntityData<IAddress>
{
    /// <summary>
    /// The component has no key: KeyValues is empty and _FindEntity always yields null, so an
    /// Address is never looked up, only created or reached through its customer.
    /// </summary>
    public override object[] KeyValues => [];

    protected override Type _EntityImplementationType => typeof(Address);

    public override object _CreateEntity(IDbContext db) => new Address();

    public override Task<object> _FindEntity(IDbContext db, IServiceProvider serviceProvider, IMiddlewareContext baseContextData) =>
        Task.FromResult<object>(null!);

    public string? City { get; set { field = value; Save(nameof(IAddress.City), value, (a, v) => a.City = v); } }

    public string? Street { get; set { field = value; Save(nameof(IAddress.Street), value, (a, v) => a.Street = v); } }

    public string? Zip { get; set { field = value; Save(nameof(IAddress.Zip), value, (a, v) => a.Zip = v); } }

    /// <summary>
    /// AddressData does not derive from EntityData, so it has its own Save that looks the property
    /// up on IAddress by name.
    /// </summary>
    private void Save(string property, string? value, Action<Address, string?> save) =>
        AddPropertyNode(typeof(IAddress).GetProperty(property)!, value, (a, v) => save((Address)a, v));
}

public class CustomerCardData : EntityData<ICustomerCard, CustomerCard>
{
    protected override IQueryable<ICustomerCard> Records(IMain main) => main.CustomerCards;

    public override Expression<Func<ICustomerCard, bool>> PKComparerExpression => c => c.Id == Id;

    public string? CardNumber
    {
        get;
        set { field = value; Save(P<ICustomerCard>(nameof(ICustomerCard.CardNumber)), value, (c, v) => c.CardNumber = v!); }
    }

    public CustomerContainer? Customer
    {
        get;
        set
        {
            field = value;
            // The container decides the action on the customer; the delegate then assigns the
            // resulting entity to the card. The cast to Customer also accepts a VipCustomer.
            AddActionMutationPropertyNode<ICustomer>(P<ICustomerCard>(nameof(ICustomerCard.Customer)), value!,
                (c, customer) => ((CustomerCard)c).Customer = (Customer)customer);
        }
    }
}

public class OrderData : EntityData<IOrder, Order>
{
    protected override IQueryable<IOrder> Records(IMain main) => main.Orders;

    public override Expression<Func<IOrder, bool>> PKComparerExpression => o => o.Id == Id;

    public string? Number { get; set { field = value; Save(P<IOrder>(nameof(IOrder.Number)), value, (o, v) => o.Number = v!); } }

    public DateTime? Date { get; set { field = value; Save(P<IOrder>(nameof(IOrder.Date)), value, (o, v) => o.Date = v!.Value); } }

    public OrderStatus? Status { get; set { field = value; Save(P<IOrder>(nameof(IOrder.Status)), value, (o, v) => o.Status = v!.Value); } }

    public decimal? Total { get; set { field = value; Save(P<IOrder>(nameof(IOrder.Total)), value, (o, v) => o.Total = v!.Value); } }

    public CustomerContainer? Customer
    {
        get;
        set
        {
            field = value;
            AddActionMutationPropertyNode<ICustomer>(P<IOrder>(nameof(IOrder.Customer)), value!,
                (o, customer) => ((Order)o).Customer = (Customer)customer);
        }
    }

    public List<OrderLineContainer>? Lines
    {
        get;
        // Existing lines are found in Order.Lines for update, and in all of IMain.OrderLines for
        // attach.
        set { field = value; SaveSet<IOrderLine, OrderLine>(P<IOrder>(nameof(IOrder.Lines)), value, o => o.Lines, m => m.OrderLines, o => o.Lines); }
    }
}

public class OrderLineData : EntityData<IOrderLine, OrderLine>
{
    protected override IQueryable<IOrderLine> Records(IMain main) => main.OrderLines;

    public override Expression<Func<IOrderLine, bool>> PKComparerExpression => l => l.Id == Id;

    public string? Product { get; set { field = value; Save(P<IOrderLine>(nameof(IOrderLine.Product)), value, (l, v) => l.Product = v!); } }

    public int? Quantity { get; set { field = value; Save(P<IOrderLine>(nameof(IOrderLine.Quantity)), value, (l, v) => l.Quantity = v!.Value); } }

    public decimal? Price { get; set { field = value; Save(P<IOrderLine>(nameof(IOrderLine.Price)), value, (l, v) => l.Price = v!.Value); } }

    public OrderContainer? Order
    {
        get;
        set
        {
            field = value;
            AddActionMutationPropertyNode<IOrder>(P<IOrderLine>(nameof(IOrderLine.Order)), value!, (l, order) => ((OrderLine)l).Order = (Order)order);
        }
    }
}

public class NoteData : EntityData<INote, Note>
{
    protected override IQueryable<INote> Records(IMain main) => main.Notes;

    public override Expression<Func<INote, bool>> PKComparerExpression => n => n.Id == Id;

    public string? Text { get; set { field = value; Save(P<INote>(nameof(INote.Text)), value, (n, v) => n.Text = v!); } }

    /// <summary>
    /// The input has no discriminator, so the branch's meta value is always set (TargetType is not in the input).
    /// </summary>
    public NoteTargetContainer? Target
    {
        get;
        set
        {
            field = value;
            // Passes both Note.Target and Note.TargetType, so the node can write the target and
            // its discriminator together.
            AddPolymorphPropertyNode(P<INote>(nameof(INote.Target)), P<Note>(nameof(Note.TargetType)), value!,
                (n, target) => ((Note)n).Target = (IKeyedEntity)target);
        }
    }
}

/// <summary>
/// The containers of links to customers: Order.Customer, CustomerCard.Customer and the customer branches of
/// Note.Target.
/// </summary>
public class CustomerContainer : MutationEntityDataContainer
{
    /// <summary>
    /// One container type serves Customer and VipCustomer data; each setter registers its data
    /// under the matching action.
    /// </summary>
    public CustomerData? CreateCustomer { get; set { field = value; SetCreateContainer(value!); } }
    public CustomerData? AttachCustomer { get; set { field = value; SetAttachContainer(value!); } }
    public CustomerData? UpdateCustomer { get; set { field = value; SetUpdateContainer(value!); } }
    public CustomerData? DeleteCustomer { get; set { field = value; SetDeleteContainer(value!); } }
    public VipCustomerData? CreateVipCustomer { get; set { field = value; SetCreateContainer(value!); } }
    public VipCustomerData? AttachVipCustomer { get; set { field = value; SetAttachContainer(value!); } }
    public VipCustomerData? UpdateVipCustomer { get; set { field = value; SetUpdateContainer(value!); } }
    public VipCustomerData? DeleteVipCustomer { get; set { field = value; SetDeleteContainer(value!); } }
}

public class OrderContainer : MutationEntityDataContainer
{
    public OrderData? CreateOrder { get; set { field = value; SetCreateContainer(value!); } }
    public OrderData? AttachOrder { get; set { field = value; SetAttachContainer(value!); } }
    public OrderData? UpdateOrder { get; set { field = value; SetUpdateContainer(value!); } }
    public OrderData? DeleteOrder { get; set { field = value; SetDeleteContainer(value!); } }
}

public class OrderLineContainer : MutationEntityDataContainer
{
    public OrderLineData? CreateOrderLine { get; set { field = value; SetCreateContainer(value!); } }
    public OrderLineData? AttachOrderLine { get; set { field = value; SetAttachContainer(value!); } }
    public OrderLineData? UpdateOrderLine { get; set { field = value; SetUpdateContainer(value!); } }
    public OrderLineData? DeleteOrderLine { get; set { field = value; SetDeleteContainer(value!); } }
}

/// <summary>
/// Note.Target: a branch per target entity; the branch sets the meta value (TargetType) of its entity.
/// </summary>
public class NoteTargetContainer : MutationPolymorphicDataContainer<INote>
{
    /// <summary>
    /// Both the Customer and the VipCustomer branch write "Customer" to TargetType. That is the
    /// name LinkedCustomers and GetNoteTargetsAsync use to find customer targets.
    /// </summary>
    public CustomerContainer? Customer { get; set { field = value; AddPolymorphicDataContainer(value!, n => ((Note)n).TargetType = nameof(Shop.Customer)); } }
    public CustomerContainer? VipCustomer { get; set { field = value; AddPolymorphicDataContainer(value!, n => ((Note)n).TargetType = nameof(Shop.Customer)); } }
    public OrderContainer? Order { get; set { field = value; AddPolymorphicDataContainer(value!, n => ((Note)n).TargetType = nameof(Shop.Order)); } }
}

/// <summary>
/// Logs the events of the standard and the custom mutations (registered by the program).
/// </summary>
public class MutationEventsLog(ILogger<MutationEventsLog> logger) : IGraphQLStandardMutationEvents, IGraphQLCustomMutationEvents
{
    public Task StartOperationAsync(IMiddlewareContext context, GraphQLStandardMutationEventsArgs args) =>
        Log("{Operation} started: {Entity} {Keys}", args.OperationName, args.EntityInterface?.Name, JsonSerializer.Serialize(args.KeyValues));

    public Task StartOperationAsync(IMiddlewareContext context, GraphQLCustomMutationEventsArgs args) => Log("{Method} started", args.Method.Name);

    public Task EndSuccessfulOperationAsync(IMiddlewareContext context) => Log("The mutation succeeded");

    public Task EndFailedOperationAsync(IMiddlewareContext context, Exception exception) => Log("The mutation failed: {Error}", exception.Message);

    /// <summary>
    /// Logs synchronously and returns a completed task; the message is a structured template whose
    /// placeholders take args in order.
    /// </summary>
    private Task Log(string message, params object?[] args)
    {
        logger.LogInformation(message, args);
        return Task.CompletedTask;
    }
}
