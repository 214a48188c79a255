using System.IO;
using System.Net.Mime;
using Oblatix.ManicTime.Server.Documents;
using Oblatix.ManicTime.Server.Reports.Print;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.QueryLanguage;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timespans;
using Oblatix.ManicTime.Shared.Timespans.EditingTimespans;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Mvc;
using User = Oblatix.ManicTime.Shared.Users.User;

namespace Oblatix.ManicTime.Server.Controllers.Shared
{
    public record ScreenshotHelperResult(
        ScreenshotHelperErrorResult Error,
        ScreenshotDocument Document,
        (string, ScreenshotListUpdateDiff[])? Updates);

    public record ScreenshotHelperImageStreamResult(ScreenshotHelperErrorResult Error, Stream ImageStream, string Extension);
}
