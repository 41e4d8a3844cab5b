/*
 * Adapts the Codex OAuth service to the settings window's sign-in session contract, tying sign-in
 * to a token this session owns so that Cancel can stop it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.Security;

namespace ResourceRadar;

internal sealed class CodexSettingsWindowSignInSession : ISettingsWindowSignInSession
{
    private readonly CodexOAuthService _service;
    private readonly CancellationTokenSource _signInCts = new();

    public CodexSettingsWindowSignInSession()
        : this(new CodexOAuthService())
    {
    }

    internal CodexSettingsWindowSignInSession(CodexOAuthService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public Task<OAuthFlowResult> SignInAsync()
        => _service.SignInAsync(_signInCts.Token);

    /// <summary>
    /// The try/finally makes sure the service is still told to cancel even if cancelling the token
    /// throws, for example when a registered callback fails.
    /// </summary>
    public void Cancel()
    {
        try
        {
            _signInCts.Cancel();
        }
        finally
        {
            _service.Cancel();
        }
    }

    /// <summary>
    /// The token source is disposed last, after the service that was handed its token.
    /// </summary>
    public void Dispose()
    {
        _service.Dispose();
        _signInCts.Dispose();
    }
}
