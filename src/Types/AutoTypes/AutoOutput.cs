/*
 * Builds a GraphQL output type from T's properties, named after T with "Output" appended.
 * Flag-enum properties get a flag graph type plus an EnumFlagResolver; all other members use the
 * default field creation.
 */
using System;
using System.Reflection;

using GraphQL.Types;
using GraphQL.Resolvers;

using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;


namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class AutoOutput<T> : AutoRegisteringObjectGraphType<T>
{
    public AutoOutput()
    {
        Name = typeof(T).Name + "Output";
    }
    
    protected override FieldType CreateField(MemberInfo memberInfo)
    {
        if(memberInfo is PropertyInfo pi)
        {
            if(pi.PropertyType.IsEnumFlag())
            {
                // The resolver type is closed over the property type and constructed with the
                // PropertyInfo as its constructor argument.
                var resolver = typeof(EnumFlagResolver<>).MakeGenericType(pi.PropertyType);
                return new FieldType
                {
                    Type = pi.PropertyType.MakeEnumFlagGraphType(),
                    Name = pi.Name,
                    Resolver = (IFieldResolver) Activator.CreateInstance(resolver, pi),
                };
            }
        }

        return base.CreateField(memberInfo);
    }
}
