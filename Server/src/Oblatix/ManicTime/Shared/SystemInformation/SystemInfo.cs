using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// The machine this process runs on.
    /// </summary>
    public record SystemInfo(string MachineName, string OperatingSystem)
    {
        public static SystemInfo Current { get; } = new(Environment.MachineName, RuntimeInformation.OSDescription);
    }
}
