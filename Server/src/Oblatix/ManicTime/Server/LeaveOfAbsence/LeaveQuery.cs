namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leave overlapping From..To (both included) of the given users; null UserIds means every user.
/// </summary>
public record LeaveQuery(int[]? UserIds, DateOnly From, DateOnly To, bool OnlyApproved);
