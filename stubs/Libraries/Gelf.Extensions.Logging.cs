// Stand-in for the Gelf.Extensions.Logging package (not served here): AddGelf registers a logger
// provider that sends each entry as one GELF JSON datagram over UDP to Host:Port.
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Gelf.Extensions.Logging;

public class GelfLoggerOptions
{
    public string LogSource { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
}

public static class GelfLoggingBuilderExtensions
{
    public static ILoggingBuilder AddGelf(this ILoggingBuilder builder, Action<GelfLoggerOptions> configure)
    {
        var options = new GelfLoggerOptions();
        configure(options);
        return builder.AddProvider(new GelfLoggerProvider(options));
    }
}

public sealed class GelfLoggerProvider : ILoggerProvider
{
    private readonly GelfLoggerOptions options;
    private readonly UdpClient udpClient = new();

    public GelfLoggerProvider(GelfLoggerOptions options)
    {
        this.options = options;
    }

    public ILogger CreateLogger(string categoryName) => new GelfLogger(this, categoryName);

    public void Dispose() => udpClient.Dispose();

    private sealed class GelfLogger(GelfLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are ignored here and give null; the package itself adds scope values to each
        /// message as additional fields.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = new Dictionary<string, object>
            {
                ["version"] = "1.1",
                ["host"] = provider.options.LogSource,
                ["short_message"] = formatter(state, exception),
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                // Syslog levels: 2 critical, 3 error, 4 warning, 6 informational, 7 debug.
                ["level"] = logLevel switch { LogLevel.Critical => 2, LogLevel.Error => 3, LogLevel.Warning => 4, LogLevel.Information => 6, _ => 7 },
                ["_logger"] = category
            };
            if (exception != null) message["full_message"] = exception.ToString();
            var data = JsonSerializer.SerializeToUtf8Bytes(message);
            try
            {
                provider.udpClient.Send(data, data.Length, provider.options.Host, provider.options.Port);
            }
            catch (SocketException)
            {
                // A log entry that cannot be sent is dropped; logging never fails the caller.
            }
        }
    }
}
