/*
 * Registers the approved-tags service once per lifetime scope and both caches as single instances,
 * so cached entries are shared across all scopes.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
  public class ServerTaggingValidationModule : Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      builder.RegisterType<ApprovedTagsService>().InstancePerLifetimeScope();
      builder.RegisterType<ApprovedTagsContainerCache>().SingleInstance();
      builder.RegisterType<ApprovedTagsCache>().SingleInstance();
    }
  }
}
