/*
 * Registers the timeline, category, activity report and tagging services in Autofac. The three
 * stores are shared by the whole container. The tag timeline service, tag combination list service
 * and error helper get one instance per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging
{
    public class TaggingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // The timeline and category stores are single instances because their locks keep a
            // check and the save after it together.
            builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
            builder.RegisterType<CategoryDatabase>().As<ICategoryDatabase>().SingleInstance();
            builder.RegisterType<ActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
            // Scoped services may depend on the single instances above, but not the reverse,
            // because a single instance would then keep one scoped instance alive for the whole
            // container.
            builder.RegisterType<ServerTagTimelineService>().InstancePerLifetimeScope();
            builder.RegisterType<TagCombinationListService>().InstancePerLifetimeScope();
            builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
        }
    }
}
