/*
 * Throttles warnings per key. The first warning for a key is logged at once. Later warnings with
 * that key are logged only after the configured interval has passed since the last logged one.
 * Suppressed calls do not move that time forward. With no logger injected, nothing is recorded.
 */
using Briraria.Platform.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.Services;

/// <summary>
/// таймлоггер
/// </summary>
/// <remarks>
/// Регистрируется в DI как singleton.
/// </remarks>
[Obsolete("Этот сервис устарел и будет удален в будущих версиях. Используйте вместо него Briraria.Platform.Logging.TimeLogger.")]
public class TimeLogger<TCategoryName> : ITimeLogger<TCategoryName>
{
    private ConcurrentDictionary<string, DateTime> _lastWarningDateTimes = new();
    private TimeSpan _timeout;
    private ILogger<TCategoryName> _logger;
    private string _messageInfo;

    public TimeLogger(IOptions<TimeLoggerOptions> options, ILogger<TCategoryName> logger = null)
    {
        _logger = logger;
        // HoursTimeout is given in hours and may be fractional.
        _timeout = TimeSpan.FromHours(options.Value.HoursTimeout);
    }

    /// <inheritdoc />
    public void LogWarning(string key, string messageFormat, params object[] args)
    {
        if (_logger is null)
            return;

        // Built on the first logged call and then reused. It appends the interval and the setting
        // path to every warning.
        _messageInfo ??= string.Format(Resources.TimeLoggerMessageInfo, _timeout.TotalHours, @"Briraria::TimeLoggerOptions::HoursTimeout");

        _lastWarningDateTimes.AddOrUpdate(key, 
            a => 
            {
                _logger?.LogWarning(messageFormat + "\r\n" + _messageInfo, args);
                return DateTime.Now;
            },
            (d, existingVal) =>
            {
                var now = DateTime.Now;
                // Example with a 6-hour timeout: logged at 10:00, a call at 15:00 is skipped and
                // 10:00 is kept. A call at 16:00 is logged and 16:00 is stored.
                if (now - existingVal >= _timeout)
                {
                    _logger?.LogWarning(messageFormat + "\r\n" + _messageInfo, args);
                    return now;
                }
                else
                    return existingVal;
            });
    }

}
