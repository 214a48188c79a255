/*
 * Screen capture modes: all screens, the active screen or the active window.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
	public enum ClientSettingsScreenCaptureMode
	{
		AllScreens = 0,
		ActiveScreen,
		ActiveWindow
	}
}
