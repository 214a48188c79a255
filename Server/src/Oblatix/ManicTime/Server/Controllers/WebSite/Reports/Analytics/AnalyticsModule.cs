/*
 * Registers the group work summary report, the controller timeline filter factory and the leave
 * controller service with Autofac. Each is registered as its own concrete type, with one instance
 * per lifetime scope, so all resolves within one scope share it.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public class AnalyticsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // These read the signed-in user, its token or the request's settings scopes.
            builder.RegisterType<GroupDayWorkSummaryReport>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<ControllerTimelineFilterFactory>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<LeaveControllerService>().AsSelf().InstancePerLifetimeScope();
        }
    }
}
