using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    /// <summary>
    /// The stored tag combination list, one combination per line.
    /// </summary>
    public record TagCombinationListDocument(string[] Lines);

    /// <summary>
    /// Keeps the tag combination list in the settings (key "tagging.tagCombinationList"): the
    /// global scope holds the list of everyone; a user's own scope may hold a list of their own.
    /// </summary>
    public class TagCombinationListService
    {
        public const string SettingsKey = "tagging.tagCombinationList";

        private readonly GlobalAppSettings _globalAppSettings;

        public TagCombinationListService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public Task<TagCombinationListDocument> GetAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var lines = _globalAppSettings.GetSnapshotForGlobalScope().Get<string[]>(SettingsKey) ?? Array.Empty<string>();
            return Task.FromResult(new TagCombinationListDocument(lines));
        }

        /// <summary>
        /// The user's lines (their own list where set, else the document's) with a hash of them,
        /// which changes whenever a line does.
        /// </summary>
        public Task<(string, string[])> GetUserTagCombinationsAsync(TagCombinationListDocument document, int userId, string username,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var userScope = new[] { SettingsScope.Global, new SettingsScope("User", userId.ToString()) };
            var lines = _globalAppSettings.GetSnapshot(userScope).Get<string[]>(SettingsKey) ?? document.Lines;
            var hash = ReportHelper.CreateKeyHash(string.Join("\n", lines));
            ApplicationLog.WriteDebug($"Tag combination list {hash} ({lines.Length} lines) for user '{userId}, {username}'.");
            return Task.FromResult((hash, lines));
        }
    }
}
