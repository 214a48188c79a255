/*
 * Client settings path value: the data directory as a string.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
	public class ClientSettingsPathsDto
	{
		public string DataDir { get; set; }
	}
}
