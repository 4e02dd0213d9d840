/*
 * Immutable request records that carry the camera, chroma key, filter, layout mode, transform and
 * stacking order values for broadcast sources.
 */
namespace WelroVex.Studio.Domain.Broadcast;

using WelroVex.Studio.Domain.ModeA;

public sealed record CameraDevice(string Id, string Name);

public sealed record ChromaKeyRequest(
    string SourceId, 
    bool Enabled = true, 
    string Color = "#00B140", 
    double Similarity = 0.4, 
    double Smoothness = 0.08, 
    double Spill = 0.1, 
    double Opacity = 1.0,
    double Contrast = 0.0,
    double Brightness = 0.0,
    double Gamma = 0.0)
{
    /// <summary>
    /// Target sits outside the positional parameters, so the constructor never sets it: it stays
    /// "all" unless set with an object initializer or a with-expression.
    /// </summary>
    public string Target { get; init; } = "all";
}

public sealed record VideoFiltersRequest(
    string SourceId,
    VideoFilterSettings Filters);

public sealed record LayoutSourceRequest(string Id, string Mode = "avatar");

/// <summary>
/// Null PivotX or PivotY means no pivot coordinate was supplied.
/// </summary>
public sealed record SetTransformRequest(
    string Id,
    double X,
    double Y,
    double W = 0,
    double H = 0,
    double Rotation = 0,
    double? PivotX = null,
    double? PivotY = null);

public sealed record SetOrderRequest(string Id, string Action = "top");
