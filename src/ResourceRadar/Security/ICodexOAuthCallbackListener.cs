/*
 * Callback outcome kinds, with a disposable listener contract. Start begins listening,
 * GetContextAsync yields a possibly null context, and Stop and Close end it.
 */
namespace ResourceRadar.Security;

internal enum CodexOAuthCallbackKind
{
    WrongPath,
    ProviderError,
    InvalidState,
    MissingCode,
    Success,
}

internal interface ICodexOAuthCallbackListener : IDisposable
{
    bool IsListening { get; }

    void Start();

    Task<CodexOAuthCallbackContext?> GetContextAsync();

    void Stop();

    void Close();
}
