namespace Oblatix.ManicTime.Shared.Multitenancy
{
    public interface IMultitenancySettings
    {
        /// <summary>
        /// Whether settings are kept per tenant (setting "multitenancy.enabled", false by default).
        /// </summary>
        bool Enabled { get; }
    }
}
