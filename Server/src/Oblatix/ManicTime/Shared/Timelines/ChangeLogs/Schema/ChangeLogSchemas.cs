namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// The timeline schemas the server knows by name.
    /// </summary>
    public static class ChangeLogSchemas
    {
        public static readonly TimelineSchema Tag = TimelineSchema.Create("ManicTime/Tags");

        public static readonly TimelineSchema ComputerUsage = TimelineSchema.Create("ManicTime/ComputerUsage");
    }
}
