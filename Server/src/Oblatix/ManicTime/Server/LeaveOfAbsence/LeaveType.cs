namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record LeaveType(int Id, string Name, string Color)
{
    /// <summary>
    /// A type not stored yet: Id 0, which the database replaces on the first save.
    /// </summary>
    public static LeaveType CreateNew(string name, string color) => new(0, name, color);
}
