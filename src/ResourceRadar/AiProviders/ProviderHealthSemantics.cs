namespace ResourceRadar.AiProviders;

internal static class ProviderHealthSemantics
{
    internal const string NoQuotaDataSourceText = "No quota read yet";
}
