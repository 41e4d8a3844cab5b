namespace ResourceRadar;

/// <summary>
/// A pending one-shot refresh timer; disposing it cancels the callback.
/// </summary>
internal interface ICodexRefreshTimer : IDisposable
{
}
