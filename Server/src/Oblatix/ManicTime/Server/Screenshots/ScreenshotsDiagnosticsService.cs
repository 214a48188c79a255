using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Oblatix.ManicTime.Server.Screenshots
{
    /// <summary>
    /// Screenshots are files under the server's data folder (configuration "DataFolder", by
    /// default "Data" under the content root), one folder per user: Screenshots/&lt;userId&gt;.
    /// </summary>
    public class ScreenshotsDiagnosticsService
    {
        private readonly string _screenshotsFolder;

        public ScreenshotsDiagnosticsService(IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            var dataFolder = Path.Combine(hostEnvironment.ContentRootPath, configuration["DataFolder"] ?? "Data");
            _screenshotsFolder = Path.Combine(dataFolder, "Screenshots");
        }

        public async Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
        {
            // The id names one folder directly under the screenshots folder, never a path.
            if (string.IsNullOrEmpty(userId) || userId != Path.GetFileName(userId) || userId == "." || userId == "..")
                throw new ArgumentException($"Invalid user id '{userId}'.", nameof(userId));

            var folder = Path.Combine(_screenshotsFolder, userId);
            if (Directory.Exists(folder))
                await Task.Run(() => Directory.Delete(folder, true), cancellationToken).ConfigureAwait(false);
        }
    }
}
