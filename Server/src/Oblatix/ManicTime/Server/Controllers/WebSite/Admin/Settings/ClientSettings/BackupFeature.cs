/*
 * Backup targets with display names: the main database, the reports database and screenshots.
 */
using System.ComponentModel.DataAnnotations;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings
{
	public enum BackupFeature
	{
		[Display(Name = "Database")]
		CoreDatabase,

		[Display(Name = "Reports Database")]
		ReportsDatabase,

		[Display(Name = "Screenshots")]
		Screenshots
	}
}
