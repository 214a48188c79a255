namespace Oblatix.ManicTime.Server.Screenshots
{
    /// <summary>
    /// Why a screenshot could not be served, e.g. 404 "Screenshot not found".
    /// </summary>
    public record ScreenshotHelperErrorResult(int StatusCode, string Message);

    /// <summary>
    /// A stored screenshot of a user's timeline.
    /// </summary>
    public record ScreenshotDocument(string ScreenshotKey, string TimelineKey, DateTime Time);

    /// <summary>
    /// A screenshot added to or removed from a timeline's list.
    /// </summary>
    public record ScreenshotListUpdateDiff(string ScreenshotKey, bool Removed);
}
