/*
 * Registers user services in Autofac. UserService is registered per lifetime scope under both its
 * own type and IUserService. The multitenancy settings, token generator, team store, tenant scope
 * factory and screenshot diagnostics service are registered as single instances.
 */
using Autofac;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.DomainServices;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Users
{
    public class UsersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Reads the request's settings scopes, so one per request.
            builder.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope();
            builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
            builder.RegisterType<TokenGenerator>().SingleInstance();
            builder.RegisterType<TeamDatabase>().SingleInstance();
            builder.RegisterType<TenantScopeFactory>().SingleInstance();
            builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        }
    }
}
