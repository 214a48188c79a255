/*
 * Registers the leave-of-absence stores and services with Autofac, each only as its own concrete
 * type, with one shared instance for the first group and one per lifetime scope for the second.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.ManicTime.Server.Notifications;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveModule : Module
    {
        /// <summary>
        /// Autofac runs this once, when the module is added to a container builder.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            // The databases and the notification store hold no request state.
            builder.RegisterType<LeaveDatabase>().AsSelf().SingleInstance();
            builder.RegisterType<LeaveTypeDatabase>().AsSelf().SingleInstance();
            builder.RegisterType<NotificationService>().AsSelf().SingleInstance();

            // These read the signed-in user, its token or the request's settings scopes.
            builder.RegisterType<LeaveService>().AsSelf().InstancePerLifetimeScope();
            // A single-instance component that took any of these would keep whichever instance it
            // first resolved.
            builder.RegisterType<LeaveNotificationSender>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<RangeServiceProvider>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<LeaveRequestsControllerService>().AsSelf().InstancePerLifetimeScope();
        }
    }
}
