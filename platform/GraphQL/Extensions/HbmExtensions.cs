using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Extensions;

public static class HbmExtensions
{
    /// <summary>
    /// The class of the set's items (short name, in the namespace of the mapping).
    /// </summary>
    public static string GetHbmSetItemClass(this HbmSet set) => set.Item switch
    {
        HbmOneToMany oneToMany => oneToMany.Class,
        HbmManyToMany manyToMany => manyToMany.Class,
        _ => throw new NotSupportedException($"A set of {set.Item?.GetType().Name} has no item class."),
    };
}
