/*
 * Image formats for screenshots: PNG, JPG or ICO.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
	public enum ClientSettingsScreenshotsImageFormat
	{
		Png = 0,
		Jpg,
		Ico
	}
}
