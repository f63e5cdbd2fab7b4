/*
 * Maps an entity's simple property to a GraphQL type. The standard HBM type registry is tried
 * first. If it gives null and the property is an HBM enum, the enum's graph type is used instead,
 * wrapped in NonNullGraphType when notNull is set. One overload takes raw property info; the other
 * takes the adapter and unwraps BasePropertyInfo from a GqlSimplePropertyAdapter.
 */
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

using GraphQL.Types;

using System;

namespace Briraria.Platform.GraphQL.Services.Extensions
{
    public static class HbmTypeMappingExtensions
    {
        [Obsolete("Метод устарел. Используйте ToGqlType(this IGqlSimplePropertyAdapter<EntitySimplePropertyInfo> propInfo, bool notNull)")]
        public static Type ToGqlType(this EntitySimplePropertyInfo propInfo, bool notNull)
        {
            var result = GqlStandardHbmTypeRegistry.ConvertToGqlType(propInfo.HbmType, notNull);

            if (result is null)
            {
                if (propInfo is EntityHbmPropertyInfo hbmInfo)
                {
                    if(hbmInfo.IsEnum)
                    {
                        // The cast expects the enum's GqlEnum to be a GqlEnumAdapter; any other
                        // implementation throws InvalidCastException.
                        var enumGTType = ((GqlEnumAdapter)hbmInfo.EnumAdapter.GqlEnum).EnumGT;
                        // MakeGenericType builds NonNullGraphType<EnumGT> at run time, because the
                        // enum graph type is only known as a Type value.
                        result = notNull ? typeof(NonNullGraphType<>).MakeGenericType(enumGTType) : enumGTType;
                    }
                }
            }

            // Null is still returned when the registry has no mapping and the property is not an
            // HBM enum, so callers must handle a missing type.
            return result;

        }

        public static Type ToGqlType(this IGqlSimplePropertyAdapter<EntitySimplePropertyInfo> propInfo, bool notNull)
        {
            var result = GqlStandardHbmTypeRegistry.ConvertToGqlType(propInfo.HbmType, notNull);

            if (result is null)
            {

                if (propInfo is GqlSimplePropertyAdapter info)
                {
                    if (info.BasePropertyInfo is EntityHbmPropertyInfo hbmInfo)
                    {
                        if (hbmInfo.IsEnum)
                        {
                            var enumGTType = ((GqlEnumAdapter)hbmInfo.EnumAdapter.GqlEnum).EnumGT;
                            result = notNull ? typeof(NonNullGraphType<>).MakeGenericType(enumGTType) : enumGTType;
                        }
                    }
                }
            }

            return result;

        }
    }
}
