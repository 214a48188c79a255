/*
 * Supplies a constant JSON snippet that sets the application's release date and forbids overriding
 * it.
 */
using System.Reflection;
using System.Resources;

namespace Oblatix.ManicTime.Server.Licensing
{
	[Obfuscation(Feature = "all", Exclude = false, ApplyToMembers = true)]
	internal class ReleaseDateConfig
	{
		public string GetReleaseDateOverrideJson()
		{
			// Each call returns the same text.
			return "{\"application\":{\"_releaseDateAllowOverride\":\"forbid\",\"releaseDate\":\"2022-10-01\"}}";
		}
	}
}
