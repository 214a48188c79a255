using Microsoft.Extensions.Hosting;

namespace Oblatix.ManicTime.Shared.StartupServices
{
    public enum StartupServiceStartResult
    {
        NOOP,
        COMPLETED
    }

    /// <summary>
    /// Work that runs once when the server starts and stops with it.
    /// </summary>
    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Bound from the command line, e.g. --AddAdmin=true --Username=admin --Password=secret.
    /// </summary>
    public class ServerStartupArguments
    {
        public bool AddAdmin { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
    }

    /// <summary>
    /// Starts every startup service with the host, in registration order, and stops them with it.
    /// </summary>
    public class StartupServicesHost : IHostedService
    {
        private readonly IEnumerable<IStartupService> _startupServices;

        public StartupServicesHost(IEnumerable<IStartupService> startupServices)
        {
            _startupServices = startupServices;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            foreach (var service in _startupServices)
                await service.StartAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var service in _startupServices)
                await service.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
