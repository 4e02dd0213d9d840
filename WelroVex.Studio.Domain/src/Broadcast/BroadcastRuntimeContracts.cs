/*
 * Immutable request records, each keyed by a string Id, carry the options for media, image,
 * colour, text, audio, input and camera items; callers may leave out any parameter that has a
 * default.
 */
using System.Text.Json;
using System.Threading.Channels;
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>
/// Unless set, replaced media plays automatically, does not loop and is not flagged AtEnd.
/// </summary>
public sealed record ReplaceMediaRequest(string Id, string Path, bool Loop = false, bool AtEnd = false, bool AutoPlay = true);
public sealed record AddImageRequest(string Id, string Path, bool Visible = true);
public sealed record AddColorRequest(string Id, string Color = "#CC111827", int Width = 230, int Height = 410);
/// <summary>
/// Text defaults to size 42 at full opacity, with a 2-unit outline and no strikeout.
/// </summary>
public sealed record AddTextRequest(string Id, string Text, int FontSize = 42, string Color = "#FFF5F7FB", string FontFace = "Segoe UI", string Align = "left", bool Outline = true, double Opacity = 1, string OutlineColor = "#FF000000", int OutlineSize = 2, bool Strikeout = false);
public sealed record AddAudioRequest(string Id, string Path, bool Loop = false);
public sealed record AddAudioInputRequest(string Id, string DeviceId = "default", bool Desktop = false);
public sealed record AddCameraRequest(string Id, string DeviceId = "");

/// <summary>Null filters leave the source's filters as they are.</summary>
public sealed record SoftSwapMediaPlaylistRequest(string Id, bool PlayOrderShuffle = false, int LoopCrossfadeMs = 0, VideoFilterSettings? VideoFilters = null);
