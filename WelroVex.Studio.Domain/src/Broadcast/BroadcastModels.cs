/*
 * Immutable records for broadcast engine status and for canvas setup and video-source requests.
 */
namespace WelroVex.Studio.Domain.Broadcast;

public sealed record EngineStatus(
    string State, bool Streaming, bool Recording, string Mode,
    int Width, int Height, int Fps, string Encoder = "", double ActiveFps = 0);

/// <summary>
/// Omitted values default to a portrait 720x1280 canvas at 30 fps.
/// </summary>
public sealed record InitializeCanvasRequest(int Width = 720, int Height = 1280, int Fps = 30);
public sealed record AddVideoRequest(string Id, string Path, bool Loop = true,
    string DecodeProfile = "normal", bool Visible = true);
