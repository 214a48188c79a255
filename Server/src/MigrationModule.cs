using Autofac;

internal static class MigrationConstants
{
    public static string PrimaryKey    = string.Empty;
    public static string SecondaryKey  = string.Empty;
    public static string TertiaryKey   = string.Empty;
    public static string QuaternaryKey = string.Empty;
    public static string QuinaryKey    = string.Empty;
    public static string SenaryKey     = string.Empty;
    public static string SeptenaryKey  = string.Empty;
}

internal class MigrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // ConfigurationStore is registered as itself only, so it resolves by its concrete type;
        // one shared instance serves the container's lifetime.
        builder.RegisterType<ConfigurationStore>().SingleInstance();
        // Requests for IConfigurationStore get the single DefaultConfigurationStore, never the
        // ConfigurationStore above.
        builder.RegisterType<DefaultConfigurationStore>().As<IConfigurationStore>().SingleInstance();
    }
}
