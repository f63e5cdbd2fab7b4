using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Cursored;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Paged;
using Briraria.Platform.GraphQL.TypeAdapters;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
    /// <summary>
    /// Свойства только для объектов с основным интерфейсом и конкретными свойствами.
    /// </summary>
    public interface IGqlEntityTypeAdapter : IGqlInterfacedTypeAdapter, IGqlRawTypeAndNamespace
    {
        /// <summary>
        /// Set after construction while the schema is being built, so they are empty until then.
        /// </summary>
        PagedConnectionType PagedConnectionGT { get; set; }
        CursoredConnectionType CursoredConnectionGT { get; set; }

        /// <summary>
        /// Name used for list fields of this entity.
        /// </summary>
        string PluralName { get; }
    }
}
