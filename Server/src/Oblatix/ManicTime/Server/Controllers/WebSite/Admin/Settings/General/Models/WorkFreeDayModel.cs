using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record WorkFreeDayModel(DateTime Date, string Name)
{
    /// <summary>
    /// Null for null, so a day that is not work-free carries no model.
    /// </summary>
    public static WorkFreeDayModel? Create(WorkFreeDay? workFreeDay)
        => workFreeDay == null ? null : new WorkFreeDayModel(workFreeDay.Date.ToDateTime(), workFreeDay.Name);
}
