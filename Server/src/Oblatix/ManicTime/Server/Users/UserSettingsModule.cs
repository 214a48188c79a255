/*
 * Registers WindowsUserFinder with Autofac as IWindowsUserFinder, so every resolve in the
 * container gets one shared instance.
 */
using Autofac;
using Oblatix.ManicTime.Server.Users.Ldap;

namespace Oblatix.ManicTime.Server.Users
{
    public class UserSettingsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        }
    }
}
