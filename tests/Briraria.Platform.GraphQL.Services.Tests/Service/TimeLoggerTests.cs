/*
 * Checks that the ITimeLogger resolved from the backend writes a warning once per key within its
 * timeout, followed by a notice of when it will be written again. A LogCollector, added as a
 * logging provider, keeps the formatted messages of this test class's category. The timeout comes
 * either from the default or from an IConfiguration registered with the HoursTimeout key.
 */
using Briraria.Platform.GraphQL.Services.Tests.Example;
using Briraria.Platform.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Service;

/// <summary>
/// S6: the ITimeLogger that AddGraphQLServices registers, with its setting from the host's configuration.
/// </summary>
public class TimeLoggerTests
{
    /// <summary>
    /// Without a setting, keys a, a and b give 2 messages and the notice says 6 h. With 0 hours the
    /// repeat is not held back, so all 3 are written and the notice says 0 h.
    /// </summary>
    [Theory]
    [InlineData(null, 2, "6")]
    [InlineData(0.0, 3, "0")]
    public void RepeatedWarning_IsWrittenOnceWithinItsTimeout(double? hoursTimeout, int written, string hours)
    {
        var logs = new LogCollector();
        using var backend = new ShopBackend(services =>
        {
            services.AddLogging(logging => logging.AddProvider(logs));
            // Only when a timeout is given is an IConfiguration holding that single key
            // registered.
            if (hoursTimeout != null)
                services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(
                    new Dictionary<string, string?> { ["Briraria:TimeLoggerOptions:HoursTimeout"] = $"{hoursTimeout}" }).Build());
        });
        var logger = backend.Executor.ServiceProvider.GetRequiredService<ITimeLogger<TimeLoggerTests>>();

        logger.LogWarning("a", "Field {Field} is obsolete", "x");
        logger.LogWarning("a", "Field {Field} is obsolete", "x");
        logger.LogWarning("b", "Field {Field} is obsolete", "y");

        Assert.Equal(written, logs.Messages.Count);
        // The first message is the formatted warning, then CRLF, then the notice naming the hours
        // and the setting.
        Assert.Equal($"Field x is obsolete\r\nThe warning is written again for the same key only after {hours} h (setting Briraria::TimeLoggerOptions::HoursTimeout).",
            logs.Messages[0]);
    }

    private sealed class LogCollector : ILoggerProvider, ILogger
    {
        public List<string> Messages { get; } = [];

        /// <summary>
        /// Other categories get NullLogger, so only this class's warnings are counted.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => categoryName == typeof(TimeLoggerTests).FullName ? this : NullLogger.Instance;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Messages.Add(formatter(state, exception));

        public void Dispose()
        {
        }
    }
}
