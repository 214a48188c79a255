using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// Static log for code that has no logger injected; the host sets Logger at start.
    /// </summary>
    public static class ApplicationLog
    {
        public static ILogger Logger { get; set; } = NullLogger.Instance;

        public static void WriteError(Exception ex) => Logger.LogError(ex, ex.Message);

        public static void WriteInfo(string message) => Logger.LogInformation(message);

        public static void WriteDebug(string message) => Logger.LogDebug(message);
    }
}
