namespace WelroVex.Studio.Domain.Runtime;

/// <summary>
/// Launches the Node media runtime from a verified bundle and reports whether the loopback stack is up.
/// </summary>
public interface IMediaRuntimeLauncher
{
    /// <summary>Root directory containing the bundle.</summary>
    string ResolveRuntimeRoot();

    /// <summary>Health check against required bundle files; false when missing.</summary>
    bool TryVerifyBundle(string runtimeRoot, out string error);

    /// <summary>
    /// Start or reuse the local runtime until loopback is healthy.
    /// </summary>
    Task<(bool Ok, string LogText)> EnsureRunningAsync(CancellationToken cancellationToken = default);

    /// <summary>Stop the child process if this session started it.</summary>
    void StopOwnedProcess();
}
