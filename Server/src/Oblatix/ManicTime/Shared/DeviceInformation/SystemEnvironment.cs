using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    /// <summary>
    /// Where something was made: the environment id of the settings and the machine's name.
    /// </summary>
    public record SystemEnvironment(string EnvironmentId, string MachineName, string OperatingSystem)
    {
        public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, EnvironmentSettings environment)
            => new(environment.EnvironmentId, systemInfo.MachineName, systemInfo.OperatingSystem);
    }
}
