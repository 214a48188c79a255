/*
 * Adds an administrator account during server startup when the startup arguments ask for it, using
 * the username and password from those arguments. The security service is built once from its
 * factory in the constructor; StartAsync does all the work and StopAsync has nothing to undo.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Security
{
  public class AddAdministratorStartupService : IStartupService
  {
    private readonly ISecurityService _securityService;
    private readonly ServerStartupArguments _startupArguments;


    public AddAdministratorStartupService(SecurityServiceFactory securityServiceFactory, ServerStartupArguments startupArguments)
    {
      _startupArguments = startupArguments;
      _securityService = securityServiceFactory.Create();
    }


    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
      if (!_startupArguments.AddAdmin)
        return StartupServiceStartResult.NOOP;

      var result = await _securityService.AddAdministratorAsync(_startupArguments.Username, _startupArguments.Password, cancellationToken).ConfigureAwait(false);
      // Any result other than OK, including a failed add, reports NOOP rather than throwing.
      return result == AddAdministratorResult.OK ? StartupServiceStartResult.COMPLETED : StartupServiceStartResult.NOOP;
    }


    public Task StopAsync(CancellationToken cancellationToken)
    {
      return Task.CompletedTask;
    }
  }
}
