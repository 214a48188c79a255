/*
 * Serves the attendance analytics endpoints for the web UI. Both actions follow the same steps.
 * They parse the date range and grouping from query strings. They build a timeline filter for the
 * ViewTimelines operation from the team and user selection. They cut the range end at today and
 * run one GroupDayWorkSummaryQuery through the group day work summary report. Get turns the
 * grouped summaries, work days and leave service into AttendanceViewModel items. GetDetails also
 * adds expected work time, leave records, work-free days and the day start shift from global
 * settings, then hands everything to AttendanceDetailsViewModel.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance
{
    [Route("ui-api/analytics/attendance")]
    public class AttendanceController : Controller
    {
        /// <summary>
        /// These services are supplied by dependency injection. The controller keeps no other
        /// state, so each request works only from its parameters and these services.
        /// </summary>
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly RequestStore _requestStore;
        private readonly LeaveControllerService _leaveControllerService;
        private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
        private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;

        public AttendanceController(
            RangeServiceProvider rangeServiceProvider,
            GlobalAppSettings globalAppSettings,
            RequestStore requestStore,
            LeaveControllerService leaveControllerService,
            ControllerTimelineFilterFactory controllerTimelineFilterFactory,
            GroupDayWorkSummaryReport groupDayWorkSummaryReport)
        {
            _rangeServiceProvider = rangeServiceProvider;
            _globalAppSettings = globalAppSettings;
            _requestStore = requestStore;
            _leaveControllerService = leaveControllerService;
            _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
            _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        }

        [Authorize]
        [HttpGet("")]
        public async Task<dynamic> Get(
            string from,
            string to,
            int? teamId,
            string[] userIds,
            int groupBy,
            string daysOfWeek,
            string hoursOfDay,
            string attendanceFilter,
            string today,
            CancellationToken cancellationToken)
        {
            #region Query
            // The three dates arrive as strings and are converted with ToDate.
            Date fromDate = from.ToDate();
            Date toDate = to.ToDate();
            Date todayDate = today.ToDate();

            // groupBy is a raw integer cast to GroupByUnit without a range check, so an unknown
            // number becomes an unnamed enum value.
            var groupedByUnit = (GroupByUnit)groupBy;

            // Work days are taken over the full requested range, not the today-limited end used
            // for the query below.
            var workDays = _rangeServiceProvider.Create().GetWorkDays(fromDate, toDate, false);

            var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);

            // The query stops at today only when today lies strictly inside the range. For
            // example, from day 1 to day 30 with today at day 12 queries days 1 to 12. If today
            // equals either end or falls outside the range, the requested end is kept.
            DateOnly toDateOnly = (fromDate < todayDate && todayDate < toDate ? todayDate : toDate).ToDateOnly();

            var query = new GroupDayWorkSummaryQuery(
                fromDateOnly: fromDate.ToDateOnly(),
                toDateOnly: toDateOnly,
                timelineFilter: timelineFilter,
                groupByUnit: groupedByUnit,
                daysOfWeek: AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet(),
                hoursOfDay: AnalyticsService.ParseHoursOfDays(hoursOfDay));

            // The result is keyed by group, then by date, and each date holds an array of
            // GroupDayWorkSummary.
            var groupedDayWorkSummaries = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);
            #endregion
            #region Data handling
            // Item creation receives the unlimited from and to dates, the current user's id, the
            // leave service, the work days and the grouped summaries.
            var attendanceViewModelItems = await AttendanceViewModelItem.CreateFromResult(fromDate, toDate, teamId, userIds, _requestStore.User.UserId, groupedByUnit, _leaveControllerService, workDays, groupedDayWorkSummaries).ConfigureAwait(false);
            #endregion
            return new AttendanceViewModel(attendanceViewModelItems);
        }

        [Authorize]
        [HttpGet("getDetails")]
        public async Task<dynamic> GetDetails(string from, string to, int? teamId, string[] userIds, int groupBy, string daysOfWeek,
            string hoursOfDay, string attendanceFilter, bool singleUserDetails, string today, CancellationToken cancellationToken)
        {
            #region Query

            Date fromDate = from.ToDate();
            Date toDate = to.ToDate();
            Date todayDate = today.ToDate();
            var groupedByUnit = (GroupByUnit)groupBy;

            // One settings snapshot is read and reused for expected hours, the day start shift and
            // work-free days, so all three come from the same settings state.
            var snapshot = _globalAppSettings.GetSnapshot();

            // The expected work hours are converted to whole seconds; for example, 8 hours gives
            // 28800. The value is later passed on as the minimum active time.
            int expectedUserWorkSeconds = Convert.ToInt32(TimeSpan.FromHours(snapshot.GetWorkTimeExpectedWorkHours().Hours).TotalSeconds);
            var rangeService = _rangeServiceProvider.Create();
            // The TryParse result is ignored, so a missing or non-numeric attendanceFilter leaves
            // the value at 0.
            int.TryParse(attendanceFilter, out int attendanceFilterValue);

            Leave.Models.LeaveWithUserAndDateTime[] leaves = Array.Empty<Leave.Models.LeaveWithUserAndDateTime>();
            // && binds tighter than ||, so leave is loaded when singleUserDetails is set or when
            // grouping is not by user. Only the grouped-by-user, non-single-user case keeps the
            // empty array.
            if (groupedByUnit != GroupByUnit.User && !singleUserDetails || singleUserDetails)
            {
                leaves = await _leaveControllerService.GetForUsersAsync(teamId, userIds, _requestStore.User.UserId, groupedByUnit, cancellationToken).ConfigureAwait(false);
            }

            var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);

            // This is the same today cut-off as in Get: today replaces the end only when it lies
            // strictly between from and to.
            DateOnly toDateOnly = (fromDate < todayDate && todayDate < toDate ? todayDate : toDate).ToDateOnly();

            var dayStartShift = snapshot.GetDayStartShift();
            var query = new GroupDayWorkSummaryQuery(
                fromDateOnly: fromDate.ToDateOnly(),
                toDateOnly: toDateOnly,
                timelineFilter: timelineFilter,
                groupByUnit: groupedByUnit,
                daysOfWeek: AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet(),
                hoursOfDay: AnalyticsService.ParseHoursOfDays(hoursOfDay));

            var groupedDayWorkSummaries = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);

            var workFreeDays = snapshot.GetWorkFreeDays();

            #endregion
            #region Map

            // The mapping gets the unlimited range together with the expected seconds, the parsed
            // filter and the day start shift, so it can lay out every requested day against the
            // query results.
            return AttendanceDetailsViewModel.CreateFromResult(fromDate, toDate, expectedUserWorkSeconds, attendanceFilterValue, rangeService, leaves, singleUserDetails, _leaveControllerService, workFreeDays, groupedDayWorkSummaries, dayStartShift);

            #endregion
        }
    }

    /// <summary>
    /// This is the response for the details endpoint: rows per item, plus a header and a legend
    /// that are both computed from those rows.
    /// </summary>
    public class AttendanceDetailsViewModel
    {
        public AttendanceViewModelHeader Header { get; set; }
        public AttendanceDetailsViewModelItem[] Items { get; set; }
        public Leave.Models.AttendanceLegend Legend { get; set; }

        public static AttendanceDetailsViewModel CreateFromResult(Date fromDate, Date toDate, int minActiveTimeInSeconds, int attendanceFilter, RangeService rangeService, Leave.Models.LeaveWithUserAndDateTime[] leaves, bool isSingleUser, LeaveControllerService leaveControllerService, WorkFreeDay[] workFreeDays, Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries, DayStartShift dayStartShift)
        {
            // Items must be built first because both the legend and the header are derived from
            // them.
            var items = AttendanceDetailsViewModelItem.CreateFromResult(fromDate, toDate, minActiveTimeInSeconds, rangeService,
                leaves, attendanceFilter, isSingleUser, workFreeDays, groupedDayWorkSummaries, dayStartShift);

            var legend = leaveControllerService.CreateAttendanceLegendData(items);

            return new AttendanceDetailsViewModel
            {
                Header = new AttendanceViewModelHeader(items),
                Items = items,
                Legend = legend
            };
        }
    }

    /// <summary>
    /// This is a plain data carrier for one user's attendance. It holds a display name, a status,
    /// and flags for going over or under a limit.
    /// </summary>
    public class AttendanceUserViewModel
    {
        public string DisplayName { get; set; }
        public AttendanceStatus AttendanceStatus { get; set; }

        public bool IsOverLimit { get; set; }

        public bool IsUnderLimit { get; set; }
    }
}
