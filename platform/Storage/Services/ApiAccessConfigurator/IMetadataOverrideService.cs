using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.Services.ApiAccessConfigurator;

/// <summary>
/// Overrides the API access that the mapping gives a class or a property; null keeps it.
/// Types are named by the full name of their C# interface.
/// </summary>
public interface IMetadataOverrideService
{
    HbmClassApiAccess? GetEntityApiAccess(string csInterfaceFullName, HbmClassApiAccess current);

    HbmPropertyApiAccess? GetPropertyApiAccess(string csInterfaceFullName, string propertyName, HbmPropertyApiAccess current);
}
