/*
 * Issue-listing choices, each with a display name: only issues assigned to me, or all issues.
 */
using System.ComponentModel.DataAnnotations;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

public enum IssuesAssignedOptions
{
	[Display(Name = "Only assigned to me")]
	Assigned,
	[Display(Name = "All tasks, assigned to me and others")]
	All,
}
