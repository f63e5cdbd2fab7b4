namespace Shop;

/// <summary>
/// The resource type of the model (resource-type="Shop.ShopResources"): its texts are ShopResources.resx, looked up by
/// the schema for the descriptions of types and fields.
/// </summary>
internal static class ShopResources;
