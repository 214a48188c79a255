using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling
{
    /// <summary>
    /// Times a named piece of work; disposing the result writes its duration to the debug log.
    /// </summary>
    public static class Profiler
    {
        public static IDisposable Task(string name, object? data = null)
        {
            var stopwatch = Stopwatch.StartNew();
            return new Disposable(() => ApplicationLog.WriteDebug($"{name} took {stopwatch.ElapsedMilliseconds} ms"));
        }
    }
}
