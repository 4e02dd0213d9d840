/*
 * Immutable records carrying stream output settings, stream health, media playback, audio volume
 * and source animation values, compared by value rather than reference.
 */
namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>
/// Callers that omit bitrates get 2500 kbps video and 160 kbps audio.
/// </summary>
public sealed record StreamOutputRequest(string ServerUrl, string StreamKey, int BitrateKbps = 2500, int AudioBitrateKbps = 160);
public sealed record StreamHealth(bool Streaming, int BitrateKbps, double Fps, ulong TotalFrames, ulong DroppedFrames, string Encoder = "", string State = "", int FailCode = 0, string Error = "");
public sealed record MediaState(string Id, bool Playing, bool Ended, long DurationMs, long TimeMs, string State = "", string Path = "");
public sealed record AudioVolumeState(string Id, double Volume, bool Muted);
/// <summary>
/// GroupLead defaults to null and Clear to false when not supplied.
/// </summary>
public sealed record SourceAnimateRequest(string Id, string Enter, string Loop, string Speed, string GroupLead = null, bool Clear = false);
