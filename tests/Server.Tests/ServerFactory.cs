using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// The server as its Program joins it, on a fresh database that is dropped afterwards. Settings are
/// given as the command line would give them.
/// </summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    private const string AdminConnectionString = "Host=127.0.0.1;Port=5432;Username=server;Password=server;Database=server";
    private readonly Dictionary<string, string?> _settings;

    public string ConnectionString { get; }
    public ConcurrentQueue<string> Log { get; } = new();

    public ServerFactory(Dictionary<string, string?>? settings = null, string? database = null)
    {
        OwnsDatabase = database == null;
        database ??= "server_test_" + Guid.NewGuid().ToString("N");
        ConnectionString = new NpgsqlConnectionStringBuilder(AdminConnectionString) { Database = database }.ConnectionString;
        if (OwnsDatabase)
            Execute(AdminConnectionString, $"CREATE DATABASE {database}");
        _settings = new Dictionary<string, string?>(settings ?? new()) { ["ConnectionStrings:Server"] = ConnectionString };
    }

    private bool OwnsDatabase { get; }

    public string Database => new NpgsqlConnectionStringBuilder(ConnectionString).Database!;

    /// <summary>
    /// Starts another server on the same database, e.g. to start it again with other arguments.
    /// </summary>
    public ServerFactory Restart(Dictionary<string, string?>? settings = null) => new(settings, Database);

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in _settings)
            builder.UseSetting(key, value);
        builder.ConfigureLogging(logging => logging.AddProvider(new CapturingLoggerProvider(Log)));
    }

    public HttpClient CreateClient(string username, string password)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return client;
    }

    public T Resolve<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// A request scope of the program's container as the middleware makes it for a signed-in user:
    /// RequestStore.User, the user's settings scopes and authorization token. Dispose it to end it.
    /// </summary>
    /// Not async: the scopes and the token live in AsyncLocals, which must be set in the caller's flow.
    public Task<SignedIn> SignInAsync(ServerUser user)
    {
        var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<RequestStore>().User = user;
        Services.GetRequiredService<ISettingsScopesAccessor>().Scopes = new[] { SettingsScope.Global, new SettingsScope("User", user.UserId.ToString()) };
        var token = Services.GetRequiredService<AuthorizationReader>().CreateAuthorizationTokenAsync(new AuthorizationUser(user.UserId, user.Status, null, 0)).GetAwaiter().GetResult();
        return Task.FromResult(new SignedIn(scope, Services.GetRequiredService<IAuthorizationScopeFactory>().Create(token!)));
    }

    public sealed class SignedIn(IServiceScope scope, IDisposable token) : IDisposable
    {
        public T Resolve<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

        public void Dispose()
        {
            token.Dispose();
            scope.Dispose();
        }
    }

    public void Sql(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        command.ExecuteNonQuery();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && OwnsDatabase)
        {
            NpgsqlConnection.ClearAllPools();
            Execute(AdminConnectionString, $"DROP DATABASE IF EXISTS {Database} WITH (FORCE)");
        }
    }

    private static void Execute(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private sealed class CapturingLoggerProvider(ConcurrentQueue<string> log) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new CapturingLogger(log);

        public void Dispose()
        {
        }

        private sealed class CapturingLogger(ConcurrentQueue<string> log) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
                => log.Enqueue(formatter(state, exception));
        }
    }
}
