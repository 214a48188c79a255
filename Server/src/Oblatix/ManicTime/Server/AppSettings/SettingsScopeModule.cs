/*
 * Registers one shared accessor instance, both as its own type and as ISettingsScopesAccessor.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class SettingsScopeModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ServerSettingsScopesAccessor>()
                .AsSelf().As<ISettingsScopesAccessor>()
                .SingleInstance();
        }
    }
}
