namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>
    /// Invalid: unknown user or wrong credentials; Invalid2: the user exists but only locked.
    /// </summary>
    public enum ClientValidStatus
    {
        Success,
        Invalid,
        Invalid2
    }
}
