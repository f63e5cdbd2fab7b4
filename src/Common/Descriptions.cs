/*
 * Builds the localized description for the data argument of an entity mutation by prefixing the
 * entity's localized type name to a resource text chosen by the mutation action.
 */
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Properties;
using System.Resources;

namespace Briraria.Platform.GraphQL.Services.Common;

public class Descriptions
{
    #region Gql common
    
    public static string? EntityDataForMutation_Description(ResourceManager resourceManager, GqlEntityAdapter entity, MutationActionType actionType)
    {
        // Every returned description starts with this localized type name and a single space.
        var part = entity.GetGqlTypeLocalizedName(resourceManager, true) + " ";
        switch (actionType)
        {
            case MutationActionType.Create:
                return part + Resources.CreationData.F(entity.Name);
            case MutationActionType.Attach:
                return part + Resources.AttachData.F(entity.Name);
            case MutationActionType.Update:
                return part + Resources.UpdateData.F(entity.Name);
            case MutationActionType.Delete:
                return part + Resources.DeletionData.F(entity.Name);
            // Any action value beyond the four handled ones throws rather than returning null, so
            // a new MutationActionType member needs its own case here.
            default:
                throw new NotImplementedException(actionType.ToString());
        }
    }
    #endregion
}
