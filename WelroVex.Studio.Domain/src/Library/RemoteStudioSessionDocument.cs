/*
 * A mutable record of one studio session's state, with only auto-properties and no behavior. It
 * holds avatar placement and clip playlist, image decor layers, text, group, rule and animation
 * layers, a single decor text block and frame style, per-key ordering, lock and rotation data,
 * audio, camera, modes and extra products. Every value is set directly from outside, and most
 * properties start with a default so a new instance is already filled in.
 */
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Domain.Library;

public sealed class RemoteStudioSessionDocument
{
    /// <summary>
    /// Both identifiers start as "default" rather than empty, and Revision and UpdatedUtc start at
    /// zero and the default timestamp.
    /// </summary>
    public string Id { get; set; } = "default";
    public string WorkspaceId { get; set; } = "default";
    public DateTimeOffset UpdatedUtc { get; set; }
    public long Revision { get; set; }
    /// <summary>
    /// AvatarId, AvatarAssetId and CameraDeviceId have no initializer, so they start as null,
    /// unlike the empty-string defaults elsewhere.
    /// </summary>
    public string AvatarId { get; set; }
    public string AvatarAssetId { get; set; }
    public List<string> AvatarPlaylistAssetIds { get; set; } = new();
    /// <summary>
    /// Each avatar box value starts at -1, outside the 0 to 1 range that every other position
    /// default in this class falls in.
    /// </summary>
    public double AvatarNormX { get; set; } = -1;
    public double AvatarNormY { get; set; } = -1;
    public double AvatarNormW { get; set; } = -1;
    public double AvatarNormH { get; set; } = -1;
    public bool AvatarVisible { get; set; } = true;
    public string AvatarFitMode { get; set; } = "free";
    public int AvatarFitScalePercent { get; set; } = 100;
    public List<RemoteStudioDecorLayer> DecorLayers { get; set; } = new();
    public List<TextLayerDocument> TextLayers { get; set; } = new();
    public List<LayerGroupDocument> LayerGroups { get; set; } = new();
    public List<LayerRuleDocument> LayerRules { get; set; } = new();
    public List<LayerAnimationDocument> LayerAnimations { get; set; } = new();
    public string DecorText { get; set; } = "";
    public double DecorTextX { get; set; } = 0.04;
    public double DecorTextY { get; set; } = 0.04;
    public double DecorTextW { get; set; } = 0.50;
    public double DecorTextH { get; set; } = 0.10;
    public bool DecorTextVisible { get; set; } = true;
    public string DecorTextFont { get; set; } = "Segoe UI";
    public string DecorTextAlign { get; set; } = "left";
    public bool DecorTextOutline { get; set; } = true;
    public string DecorTextOutlineColor { get; set; } = "#FF000000";
    public int DecorTextOutlineSize { get; set; } = 2;
    public double DecorTextOpacity { get; set; } = 1.0;
    public int DecorTextFontSize { get; set; } = 42;
    public string DecorTextColor { get; set; } = "#FFF5F7FB";
    /// <summary>
    /// With X and Y at 0.65 and size 0.32, the default frame ends at 0.97, just inside the right
    /// and bottom edges.
    /// </summary>
    public double DecorFrameX { get; set; } = 0.65;
    public double DecorFrameY { get; set; } = 0.65;
    public double DecorFrameW { get; set; } = 0.32;
    public double DecorFrameH { get; set; } = 0.32;
    public string DecorFrameColor { get; set; } = "#CC111827";
    public string DecorFrameBorderColor { get; set; } = "#FFFFFFFF";
    /// <summary>
    /// The frame starts hidden and disabled, with border size and corner radius at zero.
    /// </summary>
    public bool DecorFrameVisible { get; set; }
    public bool DecorFrameEnabled { get; set; }
    public int DecorFrameBorderSize { get; set; }
    public int DecorFrameCornerRadius { get; set; }
    public double DecorFrameOpacity { get; set; } = 1.0;
    public string DecorFrameBorderColor2 { get; set; } = "#FFFF5C8D";
    public bool DecorFrameFillTransparent { get; set; }
    public bool DecorFrameLockRatio { get; set; } = true;
    public bool DecorFrameBorderGradient { get; set; }
    public List<string> ZOrderKeys { get; set; } = new();
    public List<string> LockedKeys { get; set; } = new();
    public Dictionary<string, double> LayerRotations { get; set; } = new();
    public List<AudioChannelPref> AudioChannels { get; set; } = new();
    public string CameraDeviceId { get; set; }
    public string HostMode { get; set; } = "clip";
    public string BroadcastMode { get; set; } = "ai";
    public string ReplyMode { get; set; } = "manual";
    public string? LiveScriptId { get; set; }
    public List<string> ExtraProductIds { get; set; } = new();
    /// <summary>
    /// This dictionary has no initializer and starts as null, unlike the other collections here,
    /// which start empty.
    /// </summary>
    public Dictionary<string, ChromaProfile> ChromaByProduct { get; set; }
    public string HostVoice { get; set; } = "";
    public Host.HostSessionStats? HostStats { get; set; }
}
