/*
 * Builds the GraphQL.NET enum graph type for an enum adapter only once, first resolving its CLR
 * enum from the data context interface assemblies, then choosing a flags graph type or a generic
 * enumeration graph type.
 */
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Types.Scalars;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders;

public class EnumGTBuilder:BaseGTBuilder
{
    public EnumGTBuilder(BaseGTBuilderArgs args) : base(args)
    {
    }
    
    /// <summary>
    /// Create GraphQL.NET GT for BrirariaEnum if one is not  created before
    /// </summary>
    /// <param name="type"></param>
    public void EnsureGTType(GqlEnumAdapter type)
    {
        // An existing EnumGT means the adapter is already built, so later calls change neither
        // EnumGT nor BaseEnum.
        if(type.EnumGT != null)
        {
            return;
        }

        type.BaseEnum = type.GetEnumType(DataContextInterfaceAssemblies);

        if(type.IsFlags)
        {
            type.EnumGT = type.BaseEnum.MakeEnumFlagGraphType();
        }
        else
        {
            // Closes the generic enumeration graph type over the resolved enum, so BaseEnum has to
            // be set before this step.
            type.EnumGT = typeof(BrirariaEnumerationGraphType<>).MakeGenericType(type.BaseEnum);
        }
    }
}
