/*
 * Starts the web server. Autofac is the container and loads every module in this assembly.
 * Controllers use Newtonsoft.Json with the shared converters, one PostgreSQL data source is built
 * from the "Server" connection string, and basic authentication is the default scheme. After
 * building, it sets the app-wide logger and applies the database schema and the stored
 * configuration, all before Run, then sets up the middleware in a fixed order.
 */
using System.Security;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Npgsql;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.Authentication;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Host
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
            // Every Autofac Module in this assembly, such as HostModule and AnalyticsModule, is
            // picked up here.
            builder.Host.ConfigureContainer<ContainerBuilder>(container => container.RegisterAssemblyModules(typeof(Program).Assembly));

            builder.Services.AddControllers().AddNewtonsoftJson(options =>
            {
                // Only the converters and date parse handling are copied; other
                // JsonSettings.Default options don't reach controller serialization.
                options.SerializerSettings.Converters = JsonSettings.Default.Converters;
                options.SerializerSettings.DateParseHandling = JsonSettings.Default.DateParseHandling;
            });
            builder.Services.AddApplicationInsightsTelemetry();
            builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
            // Binds the configuration root to ServerStartupArguments; if nothing binds, a default
            // instance is registered instead.
            builder.Services.AddSingleton(builder.Configuration.Get<ServerStartupArguments>() ?? new ServerStartupArguments());
            // One data source is shared as a singleton by the JSON tables and the report queries
            // that take it.
            builder.Services.AddSingleton(NpgsqlDataSource.Create(builder.Configuration.GetConnectionString("Server")!));
            builder.Services.AddHostedService<StartupServicesHost>();
            builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
            builder.Services.AddAuthorization();

            var app = builder.Build();
            ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Server");
            // Runs synchronously before Run, so the schema script and the configuration store are
            // applied before any request is served.
            DatabaseSchema.Apply(app.Services.GetRequiredService<NpgsqlDataSource>());
            app.Services.GetRequiredService<ConfigurationStore>().Apply();
            app.ConfigureAppInsights();

            // The sign-in puts the signed-in user into RequestStore.User; the settings scopes and the
            // authorization token of the request are built from it.
            // A refused operation (AssertAuthorized) answers 403 instead of an error.
            app.Use(async (context, next) =>
            {
                try
                {
                    await next(context);
                }
                catch (SecurityException) when (!context.Response.HasStarted)
                {
                    // Reached only while the response has not started; once it has, the filter
                    // fails and the SecurityException propagates unchanged.
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                }
            });
            // Order matters: the 403 wrapper is registered first so it surrounds everything after
            // it, including controllers, and authentication runs before the two scope middlewares.
            app.UseAuthentication();
            app.UseMiddleware<SettingsScopeMiddleware>();
            app.UseMiddleware<AuthorizationScopeMiddleware>();
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }
    }
}
