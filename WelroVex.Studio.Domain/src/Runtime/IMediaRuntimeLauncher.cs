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

    /// <summary>What the launcher is doing now and the runtime host it runs, for diagnostics.</summary>
    MediaRuntimeSnapshot Snapshot();
}

/// <summary>
/// Activity is the launcher's state (idle, starting, running, reused, failed, stopped); CurrentPath is
/// the runtime host in use. The launcher plays no voice and keeps no queue, so those stay empty.
/// </summary>
public sealed record MediaRuntimeSnapshot(string Activity, string? CurrentPath, string? CurrentVoiceName, IReadOnlyList<string> Queue);
