namespace Oblatix.ManicTime.Shared.Multitenancy
{
    /// <summary>
    /// Opens the tenant scope of a user for the code run inside it. This server keeps the records
    /// of every tenant in one database and they carry no tenant, so a scope changes nothing and
    /// its end has nothing to restore; with multitenancy off that is also what a scope must do.
    /// </summary>
    public class TenantScopeFactory
    {
        public IDisposable Create(int userId) => new Disposable(() => { });
    }
}
