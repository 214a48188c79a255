/*
 * Declares three string-to-string members.
 */
namespace Oblatix.ManicTime.Server
{
	public interface IStringCipher
	{
		string E(string value);
		string D(string value);
		string DOrNull(string value);
	}
}
