namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// The settings section "environment": which environment this server is.
    /// </summary>
    public record EnvironmentSettings(string EnvironmentId);

    public static partial class GlobalAppSettingsExtensions
    {
        public static EnvironmentSettings GetEnvironment(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot.GetEnvironmentEnvironmentId());

        public static string GetEnvironmentEnvironmentId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("environment.environmentId");
    }
}
