/*
 * Adapts the Claude OAuth service to the settings window's sign-in session contract, starting a
 * CLI-based sign-in and forwarding Cancel and Dispose to the one service built from the supplied
 * credential provider.
 */
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.Security;

namespace ResourceRadar;

internal sealed class ClaudeSettingsWindowSignInSession : ISettingsWindowSignInSession
{
    private readonly ClaudeOAuthService _service;

    public ClaudeSettingsWindowSignInSession(
        ClaudeCredentialProvider claudeCredentialProvider)
    {
        _service = new ClaudeOAuthService(claudeCredentialProvider);
    }

    /// <summary>
    /// No token is passed here, so a running sign-in can only be stopped through the service's own
    /// Cancel.
    /// </summary>
    public Task<OAuthFlowResult> SignInAsync()
        => _service.SignInViaCliAsync(default(CancellationToken));

    public void Cancel() => _service.Cancel();

    public void Dispose() => _service.Dispose();
}
