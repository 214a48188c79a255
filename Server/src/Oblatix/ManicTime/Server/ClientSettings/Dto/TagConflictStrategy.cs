/*
 * Four strategies for tag conflicts: ask, double tag, fill blanks or overwrite.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
	public enum TagConflictStrategy
	{
		Ask,
		DoubleTag,
		FillBlanks,
		Overwrite
	}
}
