using GraphQL.Types;
using Briraria.Platform.GraphQL.Services.CustomResolving;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders;

/// <summary>
/// A <see cref="FieldType"/> that carries the api info of the method it was built from
/// </summary>
internal class BrirariaFieldType: FieldType
{
    /// <summary>
    /// Method api info
    /// </summary>
    public MethodApiInfo ApiInfo { get; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="apiInfo"></param>
    public BrirariaFieldType(MethodApiInfo apiInfo)
    {
        // Set once at construction; the property has no setter.
        ApiInfo = apiInfo;
    }
}
