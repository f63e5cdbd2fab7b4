/*
 * Sets the Description of a GraphQL FieldType through two parallel overload families: one takes
 * EntityBasePropertyInfo and is marked obsolete, and the other takes
 * IGqlBasePropertyAdapter<EntityBasePropertyInfo>. Each family has a plain overload that copies
 * the owner's description for the property, and a single-entity overload that forwards to a list
 * overload. The list overload uses the owner's description or, when that has no value, the
 * comma-joined localized type names of the linked entities. It then appends a resource sentence
 * naming the link properties and ensures one final period. A null field leaves nothing set in any
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
    public static class GqlFieldExtensions
    { 
        /// <summary>
        /// Обеспечивает задание описания поля GraphQL.
        /// </summary>
        [Obsolete("Метод устарел. Используйте AddDescription(this FieldType, ResourceManager, GqlBaseAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>")]
        public static void AddDescription(this FieldType field, ResourceManager resourceManager, GqlBaseAdapter owner, EntityBasePropertyInfo propInfo)
        {
            // Extension methods can run on a null receiver, so this check is what turns a null
            // field into a no-op.
            if (field != null)
            {
                field.Description = owner.GetFieldDescription(resourceManager, propInfo);
            }
        }

        /// <summary>
        /// Обеспечивает задание описания поля GraphQL.
        /// </summary>
        [Obsolete("Метод устарел. Используйте AddDescription(this FieldType, ResourceManager, GqlBaseAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>")]
        public static void AddDescription(this FieldType field, ResourceManager resourceManager, GqlBaseAdapter owner, EntityBasePropertyInfo propInfo, GqlEntityAdapter linkedEntity, IList<string> linkProperties = null)
        {
            // Wraps the entity in a one-element list so the list overload builds the text; a null
            // field passes through and is ignored there.
            field.AddDescription(resourceManager, owner, propInfo, new List<GqlEntityAdapter> { linkedEntity }, linkProperties);
        }

        /// <summary>
        /// Обеспечивает задание описания поля GraphQL.
        /// </summary>
        [Obsolete("Метод устарел. Используйте AddDescription(this FieldType, ResourceManager, GqlBaseAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, GqlEntityAdapter, IList<string>)")]
        public static void AddDescription(this FieldType field, ResourceManager resourceManager, GqlBaseAdapter owner, EntityBasePropertyInfo propInfo, IList<GqlEntityAdapter> distinctLinkedEntities, IList<string> linkProperties = null)
        {
            if (field != null)
            {
                // The owner's own text for the property takes precedence; linked entity names are
                // only a fallback.
                var description = owner.GetFieldDescription(resourceManager, propInfo);
                if (!description.HasValue())
                {
                    // Example: localized names Order and Client give "Order,Client", joined with
                    // no space, unlike the ", " used for link property names below.
                    description = string.Join(",", distinctLinkedEntities.Select(e => e.GetGqlTypeLocalizedName(resourceManager)));
                }
                // With the next step this turns "Order,Client" into "Order,Client. ", so an
                // appended link sentence follows a period and a space.
                if (!description.EndsWith("."))
                    description += ".";
                if (!description.EndsWith(" "))
                    description += " ";

                if (linkProperties != null)
                {
                    // One name goes to SingularLinkDescription; two or more go to
                    // SingularLinkDescriptionForManyFields joined by ", ", so Id and Code give
                    // "Id, Code".
                    if (linkProperties.Count == 1)
                    {
                        description += Resources.SingularLinkDescription.F(linkProperties[0]);
                    }
                    else if (linkProperties.Count > 1)
                    {
                        description += Resources.SingularLinkDescriptionForManyFields.F(string.Join(", ", linkProperties));
                    }
                    else
                    {
                        // A non-null empty list is rejected rather than treated like null, so
                        // callers pass null when the field has no link properties.
                        throw new ArgumentException("linkProperties.Count = 0");
                    }
                }

                // The resource text may lack a final period; this guarantees the description
                // always ends with one. Without link properties the text ends in ". ", which is
                // trimmed to the period.
                description = description.TrimEnd();
                if (!description.EndsWith("."))
                    description += ".";

                field.Description = description.ToString();
            }
        }

        /// <summary>
        /// Обеспечивает задание описания поля GraphQL.
        /// </summary>
        public static void AddDescription(this FieldType field, ResourceManager resourceManager, GqlBaseAdapter owner, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo)
        {
            if (field != null)
            {
                // Same as the obsolete plain overload, but the owner is asked with the property
                // adapter instead of the raw property info.
                field.Description = owner.GetFieldDescription(resourceManager, propInfo);
            }
        }

        /// <summary>
        /// Обеспечивает задание описания поля GraphQL.
        /// </summary>
        public static void AddDescription(this FieldType field, ResourceManager resourceManager, GqlBaseAdapter owner, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo, GqlEntityAdapter linkedEntity, IList<string> linkProperties = null)
        {
            // Forwards like the obsolete twin, so in this family only the list overload below
            // builds combined text.
            field.AddDescription(resourceManager, owner, propInfo, new List<GqlEntityAdapter> { linkedEntity }, linkProperties);
        }

        /// <summary>
        /// Обеспечивает задание описания поля GraphQL.
        /// </summary>
        public static void AddDescription(this FieldType field, ResourceManager resourceManager, GqlBaseAdapter owner, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo, IList<GqlEntityAdapter> distinctLinkedEntities, IList<string> linkProperties = null)
        {
            if (field != null)
            {
                var description = owner.GetFieldDescription(resourceManager, propInfo);
                if (!description.HasValue())
                {
                    // The fallback is identical to the obsolete family: linked entity names joined
                    // with a comma and no space.
                    description = string.Join(",", distinctLinkedEntities.Select(e => e.GetGqlTypeLocalizedName(resourceManager)));
                }
                if (!description.EndsWith("."))
                    description += ".";
                if (!description.EndsWith(" "))
                    description += " ";

                if (linkProperties != null)
                {
                    if (linkProperties.Count == 1)
                    {
                        description += Resources.SingularLinkDescription.F(linkProperties[0]);
                    }
                    else if (linkProperties.Count > 1)
                    {
                        description += Resources.SingularLinkDescriptionForManyFields.F(string.Join(", ", linkProperties));
                    }
                    else
                    {
                        // Same rule as above: an empty non-null list throws before the description
                        // is assigned, leaving the field unchanged.
                        throw new ArgumentException("linkProperties.Count = 0");
                    }
                }

                // Without link properties the text still ends in ". ", which is trimmed to the
                // period, so no second period is added.
                description = description.TrimEnd();
                if (!description.EndsWith("."))
                    description += ".";

                field.Description = description.ToString();
            }
        }
    }
}
