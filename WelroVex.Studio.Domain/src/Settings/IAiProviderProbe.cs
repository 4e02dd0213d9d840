namespace WelroVex.Studio.Domain.Settings;

/// <summary>
/// Validates an API key against its vendor.
/// </summary>
public interface IAiProviderProbe
{
    /// <summary>
    /// providerId selects the vendor to check the key against; the outcome comes back as
    /// AiProbeResult.
    /// </summary>
    Task<AiProbeResult> ProbeAsync(string providerId, string apiKey, CancellationToken cancellationToken = default);
}
