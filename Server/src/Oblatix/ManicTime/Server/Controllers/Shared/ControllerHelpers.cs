/*
 * Declares result records returned by screenshot helpers. Each record carries an error value
 * alongside its payload, which is either a screenshot document with optional update data or an
 * image stream with its extension.
 */
using System.IO;
using System.Net.Mime;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.Shared
{
    /// <summary>
    /// Updates is nullable, and when present it pairs a string with an array of update diffs.
    /// </summary>
    public record ScreenshotHelperResult(
        ScreenshotHelperErrorResult Error,
        ScreenshotDocument Document,
        (string, ScreenshotListUpdateDiff[])? Updates);

    public record ScreenshotHelperImageStreamResult(ScreenshotHelperErrorResult Error, Stream ImageStream, string Extension);
}
