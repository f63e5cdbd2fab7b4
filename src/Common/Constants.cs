/*
 * Holds shared constants: suffixes and a delimiter character for resource property names, and a
 * notification key equal to its own member name.
 */
namespace Briraria.Platform.GraphQL.Services.Common;

public class Constants
{
    public const string ResourcesPropertyNameSuffix = "name";

    public const string ResourcesPropertyDescriptionSuffix = "description";

    public const char ResourcesPropertyDelimiter = '_';

    public const string FullTextSearchIndexServiceNotification = nameof(FullTextSearchIndexServiceNotification);
}
