/*
 * Immutable record wrapping the array of leave view models.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeavesViewModel(LeaveViewModel[] Leaves);
