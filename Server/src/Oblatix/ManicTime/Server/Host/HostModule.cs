/*
 * Registers host services with Autofac: a per-scope RequestStore, single instances of
 * GlobalAppSettings, the user database and the password hasher, and a global-scope settings
 * snapshot.
 */
using Autofac;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Host
{
    public class HostModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RequestStore>().InstancePerLifetimeScope();
            builder.RegisterType<GlobalAppSettings>().SingleInstance();
            // Single instances that read settings once get the global scopes.
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope()).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
            builder.RegisterType<PasswordHasher>().SingleInstance();
        }
    }
}
