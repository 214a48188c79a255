using Npgsql;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams
{
    public class TeamDatabase
    {
        private readonly JsonTable<Team> _teams;

        public TeamDatabase(NpgsqlDataSource dataSource)
        {
            _teams = new JsonTable<Team>(dataSource, "teams");
        }

        public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => _teams.GetAllAsync(cancellationToken);

        /// <summary>
        /// Stores the team; a team with id 0 is added and gets a new id.
        /// </summary>
        public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
            => _teams.SaveAsync(team.Id, id => team with { Id = id }, cancellationToken);
    }
}
