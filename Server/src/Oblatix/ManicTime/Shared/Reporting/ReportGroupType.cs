using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting
{
    /// <summary>
    /// What a report groups activity by; each kind comes from timelines of one schema.
    /// </summary>
    public enum ReportGroupType
    {
        Application = 1,
        Document = 2,
        Tag = 3
    }

    public static class ReportGroupTypeMap
    {
        public static string GetSchemaName(ReportGroupType type)
        {
            return type switch
            {
                ReportGroupType.Application => "ManicTime/Applications",
                ReportGroupType.Document => "ManicTime/Documents",
                ReportGroupType.Tag => ChangeLogSchemas.Tag.Type.Name,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown report group type.")
            };
        }
    }
}
