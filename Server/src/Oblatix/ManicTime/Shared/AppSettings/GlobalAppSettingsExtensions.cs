namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// Named accessors over the settings keys; each key's default is in the defaults file.
    /// </summary>
    public static partial class GlobalAppSettingsExtensions
    {
        public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authentication.type");

        public static bool GetLeaveApprovalRequired(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("leave.approvalRequired");

        public static void SetLeaveApprovalRequired(this IGlobalAppSettingsUpdater updater, bool value) => updater.Set("leave.approvalRequired", value);
    }
}
