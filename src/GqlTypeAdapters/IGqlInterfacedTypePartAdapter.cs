namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
    /// <summary>
    /// Name parts shared by entities and extensions; Name is the source of most generated type
    /// names.
    /// </summary>
    public interface IGqlInterfacedTypePartAdapter
    {
        /// <summary>
        /// Имя основного контракта без I.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Имя графкл интерфейса.<br />
        /// Но графкл интерфейсы могут быть и для вспомогательных DataInput.
        /// </summary>
        string GqlInterfaceName { get; }

        /// <summary>
        /// Завершающий графкл интерфейс.
        /// </summary>
        string GqlFinalInterfaceName { get; }
    }
}
