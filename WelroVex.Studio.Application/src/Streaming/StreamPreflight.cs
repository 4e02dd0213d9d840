/*
 * Runs the go-live checks in a fixed order and stops at the first failure. The order is broadcast
 * connection, session readiness, avatar on program, server URL and key, RTMP scheme, and finally
 * bitrate. Each passed step adds a label to the checks list, so a failure still reports how far
 * the checks got. The background and decor labels are informational and can never cause a failure.
 */
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Application.Streaming;

/// <summary>
/// Validates require-before-broadcast invariants.
/// </summary>
public static class StreamPreflight
{
    /// <summary>
    /// Ok is true only when Error is null. Checks can be non-empty even on failure; for example, a
    /// bad bitrate still lists "broadcast connected", the clip count and the avatar entry.
    /// </summary>
    public sealed record Result(bool Ok, string? Error, IReadOnlyList<string> Checks);

    public static Result Evaluate(
        bool broadcastConnected,
        ModeASession? session,
        bool avatarLoadedOnProgram,
        string streamServerUrl,
        string streamKey,
        string bitrateKbpsText)
    {
        var checks = new List<string>();

        if (!broadcastConnected)
            return Fail(checks, "Connect Broadcast before Go Live");

        checks.Add("broadcast connected");

        if (session is null)
            return Fail(checks, "Mode A needs at least one script video");

        // If IsReady gives no message, the generic script-video error is used instead.
        if (!session.IsReady(out var readyError))
            return Fail(checks, readyError ?? "Mode A needs at least one script video");

        checks.Add($"clips={session.GetClips().Count}");

        if (!avatarLoadedOnProgram)
            return Fail(checks, "Apply Mode A (or Load scene) so avatar is on program before Go Live");

        checks.Add("avatar on program");

        if (session.GetValidDecorLayers().Any(l => l.IsBackground))
            checks.Add("background set");

        if (session.GetValidDecorLayers().Any(l => !l.IsBackground))
            checks.Add($"decor={session.GetValidDecorLayers().Count(l => !l.IsBackground)}");

        if (string.IsNullOrWhiteSpace(streamServerUrl) || string.IsNullOrWhiteSpace(streamKey))
            return Fail(checks, "RTMP server URL and stream key are required");

        if (!Uri.TryCreate(streamServerUrl.Trim(), UriKind.Absolute, out var rtmp) ||
            (rtmp.Scheme != "rtmp" && rtmp.Scheme != "rtmps"))
            return Fail(checks, "RTMP server must be rtmp:// or rtmps://");

        checks.Add($"{rtmp.Scheme} destination");

        // Both bounds are inclusive: "200" and "20000" pass, while "199", "20001" or non-numeric
        // text fail.
        if (!int.TryParse(bitrateKbpsText, out var kbps) || kbps is < 200 or > 20_000)
            return Fail(checks, "Bitrate must be between 200 and 20000 kbps");

        checks.Add($"{kbps} kbps");
        return new Result(true, null, checks);
    }

    private static Result Fail(List<string> checks, string error) => new(false, error, checks);
}
