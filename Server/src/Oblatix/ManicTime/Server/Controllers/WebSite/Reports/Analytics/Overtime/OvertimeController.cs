/*
 * Serves the overtime analytics UI API. Each GET action turns the from, to and today strings into
 * dates and gets the end date and a today-is-first-day flag from CalculateOvertimeHelper. It then
 * builds a team or user timeline filter under the ViewTimelines operation and runs a
 * GroupDayWorkSummaryQuery through GroupDayWorkSummaryReport. Get passes the result to
 * OvertimeViewModel. Details expands it into one OvertimeDetailsViewModel per selected calendar
 * day, adding work-free days from global settings and weekend flags from a RangeService. When the
 * flag is set, those rows carry calendar fields only.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

[Route("ui-api/analytics/overtime")]
public class OvertimeController : Controller
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    public OvertimeController(
        RangeServiceProvider rangeServiceProvider,
        GroupDayWorkSummaryReport groupDayWorkSummaryReport,
        ControllerTimelineFilterFactory controllerTimelineFilterFactory,
        GlobalAppSettings globalAppSettings)
    {
        _rangeServiceProvider = rangeServiceProvider;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Returns the grouped overtime summary for the selected range, team or users, and weekdays.
    /// </summary>
    [Authorize]
    [HttpGet("")]
    public async Task<object> Get(
        string from,
        string to,
        int? teamId,
        string[]? userIds,
        int groupBy,
        string? daysOfWeek,
        string today,
        CancellationToken cancellationToken)
    {
        var fromDate = from.ToDate().ToDateOnly();
        var todayDate = today.ToDate().ToDateOnly();
        // The query uses the helper's end date, not the requested one, and the flag goes straight
        // to the view model.
        var (toDate, isTodayFirstDayInRange) = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(
            fromDate,
            to.ToDate().ToDateOnly(),
            todayDate);

        // Builds the filter for the requested team and users under the ViewTimelines operation, so
        // the report covers only timelines that operation allows.
        var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(
            Operation.ViewTimelines,
            teamId,
            userIds,
            cancellationToken);

        // groupBy is cast straight to GroupByUnit. The parsed weekdays become a set, or stay null
        // when ParseDaysOfWeek returns null.
        var query = new GroupDayWorkSummaryQuery(
            fromDate,
            toDate,
            timelineFilter,
            (GroupByUnit)groupBy,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet(),
            null);

        var dayWorkSummaryMapWithUsernames = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);
        var rangeService = _rangeServiceProvider.Create();

        return OvertimeViewModel.CreateFromResult(
            rangeService,
            dayWorkSummaryMapWithUsernames,
            isTodayFirstDayInRange);
    }

    /// <summary>
    /// Returns per-day overtime rows for the same inputs as Get.
    /// </summary>
    [Authorize]
    [HttpGet("details")]
    public async Task<object> Details(
        string from,
        string to,
        int? teamId,
        string[]? userIds,
        int groupBy,
        string? daysOfWeek,
        string today,
        CancellationToken cancellationToken)
    {
        var fromDate = from.ToDate().ToDateOnly();
        var todayDate = today.ToDate().ToDateOnly();
        var (toDate, isTodayFirstDayInRange) = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(
            fromDate,
            to.ToDate().ToDateOnly(),
            todayDate);

        // Keeps the parsed weekdays as an array, which the view model uses to pick calendar days.
        // The query parses the string again for its own set.
        var parsedDaysOfWeek = AnalyticsService.ParseDaysOfWeek(daysOfWeek);
        var rangeService = _rangeServiceProvider.Create();
        var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(
            Operation.ViewTimelines,
            teamId,
            userIds,
            cancellationToken);

        var query = new GroupDayWorkSummaryQuery(
            fromDate,
            toDate,
            timelineFilter,
            (GroupByUnit)groupBy,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet(),
            null);

        var dayWorkSummaryMapWithUsernames = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);

        // Work-free days come from the current global settings snapshot. The range bounds are
        // converted back to Date for day iteration.
        return OvertimeDetailsViewModel.CreateFromResult(
            rangeService,
            parsedDaysOfWeek,
            _globalAppSettings.GetSnapshot().GetWorkFreeDays(),
            dayWorkSummaryMapWithUsernames,
            fromDate.ToDate(),
            toDate.ToDate(),
            isTodayFirstDayInRange);
    }
}

/// <summary>
/// One calendar day of overtime detail. Times and durations are whole seconds, and the work figures
/// stay null when no summary exists for the day.
/// </summary>
public class OvertimeDetailsViewModel
{
    public OvertimeDetailsViewModel()
    {
    }

    public DateTime Date { get; set; }
    public Controllers.WebSite.Admin.Settings.General.Models.WorkFreeDayModel? WorkFreeDay { get; set; }
    /// <summary>
    /// Derived from WorkFreeDay, so it is true only when a configured work-free day matched this
    /// date.
    /// </summary>
    public bool IsWorkFreeDay => WorkFreeDay != null;
    public bool IsWeekend { get; set; }  
    public int? StartTime { get; set; }
    public int? EndTime { get; set; }
    public int? WorkTime { get; set; }
    public int? ExpectedWorkTime { get; set; }
    public int? Overtime { get; set; }
  
    public static OvertimeDetailsViewModel[] CreateFromResult(
        RangeService rangeService,
        DayOfWeek[]? daysOfWeek,
        Server.WorkFreeDays.WorkFreeDay[] workFreeDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> dayWorkSummaryMapWithUsernames,
        ManicTime.Shared.Date fromDate,
        ManicTime.Shared.Date toDate,
        bool isTodayFirstDayInRange)
    {
        // Single() requires exactly one group in the map and throws otherwise. Only days the range
        // service counts as work days, or days where any member logged positive work time, are
        // kept.
        var summaryWorkAndActiveDays = dayWorkSummaryMapWithUsernames
            .Single()
            .Value
            .Where(a => rangeService.IsWorkDay(a.Key) || a.Value.Any(c => c.WorkTime > TimeSpanSeconds.Zero))
            .ToArray();

        // Walks each day from fromDate through toDate and keeps only the weekdays in daysOfWeek,
        // or all days when it is null.
        var dates = fromDate
            .Through(toDate)
            .Where(
                a =>
                {
                    var day = a;
                    return daysOfWeek == null || daysOfWeek.Any(c => c == day.DayOfWeek);
                })
            .ToArray();

        var modelsCollection = dates
            .Select(
                a =>
                {
                    var date = a;
                    var result = new OvertimeDetailsViewModel
                    {
                        Date = date.StartDateTime(),
                        WorkFreeDay = Controllers.WebSite.Admin.Settings.General.Models.WorkFreeDayModel
                            .Create(
                                workFreeDays
                                    .FirstOrDefault(workFreeDay => workFreeDay.Date == date.ToDateOnly())),
                        IsWeekend = rangeService.IsWeekend(date),
                    };

                    // When today is the first day in range, no work data is attached and only
                    // date, work-free and weekend fields are returned.
                    if (isTodayFirstDayInRange)
                    {
                        return result;
                    }

                    // The summaries come from one dictionary with unique keys, so this yields zero
                    // or one entry.
                    var dayData = summaryWorkAndActiveDays
                        .Where(day => day.Key == date.ToDateOnly())
                        .ToArray();

                    if (dayData.Any())
                    {
                        // Sums work time across all group members. For example, 28800 and 30600
                        // seconds give 59400, and with 28800 expected for each member, 57600
                        // expected gives 1800 overtime.
                        result.WorkTime = dayData
                            .Sum(day => (int)(long)day.Value.Sum(c => c.WorkTime));
                        result.ExpectedWorkTime = dayData
                            .Sum(day => (int)(long)day.Value.Sum(c => c.ExpectedWorkTime));
                        result.Overtime = result.WorkTime - result.ExpectedWorkTime;

                        // Nullable averages skip members without an active start. If every member
                        // lacks one, the average is null and StartTime stays null.
                        var averageStart = dayData.Average(day => (TimeSpanSeconds?)day.Value.Average(summary => summary.ActiveStart?.ToTimeSpanSeconds()));
                        result.StartTime = (int?)averageStart?.TotalSeconds;

                        // Same averaging for the active end, feeding EndTime.
                        var averageEnd = dayData.Average(day => (TimeSpanSeconds?)day.Value.Average(summary => summary.ActiveEnd?.ToTimeSpanSeconds()));
                        result.EndTime = (int?)averageEnd?.TotalSeconds;
                    }

                    return result;
                })
            .ToArray();

        // One row per selected date, in calendar order.
        return modelsCollection;
    }
}
