/*
 * Sets the interval in hours between repeated warnings for the same key. The default is 6.
 */
namespace Briraria.Platform.GraphQL.Services.Services;

/// <summary>
/// настройки для таймлоггера
/// </summary>
[Obsolete("Эта настройка устарела и будет удалена в будущих версиях. Используйте вместо него Briraria.Platform.Logging.Oprtions.TimeLoggerOptions")]
public class TimeLoggerOptions
{
    public double HoursTimeout { get; set; } = 6;
}
