namespace Oblatix.ManicTime.Shared.Teams
{
    public enum TeamMemberType
    {
        Member = 0,
        Manager = 1
    }

    public record TeamMember(int UserId, TeamMemberType Type = TeamMemberType.Member);

    /// <summary>
    /// A named group of users; every change returns a new copy.
    /// </summary>
    public record Team
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public TeamMember[] Members { get; init; } = [];

        public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
    }
}
