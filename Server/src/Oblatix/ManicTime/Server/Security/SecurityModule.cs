/*
 * Registers the security services in Autofac, all as single instances that live as long as the
 * container.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Security
{
    public class SecurityModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // The token accessor keeps its state in a static AsyncLocal, so one instance serves all.
            builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().As<IAuthorizationScopeFactory>().SingleInstance();
            builder.RegisterType<AuthorizerCache>().SingleInstance();
            builder.RegisterType<AuthorizationReader>().SingleInstance();
            builder.RegisterType<ServerRoleDatabase>().SingleInstance();
            builder.RegisterType<SecurityServiceFactory>().SingleInstance();
            // Because it is registered only as IStartupService, it can be resolved through that
            // interface but not by its own type.
            builder.RegisterType<AddAdministratorStartupService>().As<IStartupService>().SingleInstance();
        }
    }
}
