/*
 * Two default category types, numbered from 1: productive and unproductive.
 */
namespace Oblatix.ManicTime.Server.Categories
{
	public enum DefaultCategoryType
	{
		Productive = 1,
		Unproductive
	}
}
