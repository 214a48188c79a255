/*
 * Keeps the current authorization token in an AsyncLocal so it flows with async calls; Create
 * installs a token and returns a Disposable whose callback clears it, and Token yields NotSet when
 * none is installed.
 */
using System;
using System.Threading;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Security
{
  public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor, IAuthorizationScopeFactory
  {
    private static readonly AsyncLocal<AuthorizationTokenHolder> _current = new AsyncLocal<AuthorizationTokenHolder>();

    public AuthorizationToken Token
    {
      get => _current.Value?.Token ?? AuthorizationToken.NotSet;
      private set
      {
        var current = _current.Value;
        // Clearing the old holder, not just replacing it, makes the reset visible to any async
        // context that captured the same holder.
        if (current != null)
          current.Token = null;

        if (value != null)
          _current.Value = new AuthorizationTokenHolder {Token = value};
      }
    }


    public IDisposable Create(AuthorizationToken authorizationToken)
    {
      Token = authorizationToken;
      return new Disposable(() => { Token = null; });
    }


    private class AuthorizationTokenHolder
    {
      public AuthorizationToken Token;
    }
  }
}
