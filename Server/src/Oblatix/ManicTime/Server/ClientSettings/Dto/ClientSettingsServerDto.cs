/*
 * Client settings for a server connection: URL, username, password and access token.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
	public class ClientSettingsServerDto
	{
		public string Url { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string AccessToken { get; set; }
	}
}
