/*
 * Pairs a field name with an optional source type name.
 */
namespace Briraria.Platform.GraphQL.Services.Common;

public class FieldInfo
{
    public string FieldName { get; set; }
    public string? SourceType { get; set; }
}
