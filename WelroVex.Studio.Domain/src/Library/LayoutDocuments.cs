/*
 * Mutable layout settings for one scene: avatar placement and fit, a list of text layers, a single
 * decor text block and a decor frame, plus layer order, locks, rotations, groups, rules,
 * animations and per-channel audio preferences. Every property starts with a default, so a new
 * document, or one whose data omits fields, still has a value for each. Collections are keyed by
 * plain strings, and nothing here checks those keys against the layers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Library;

public sealed class SceneLayoutDocument
{
  /// <summary>
  /// All four avatar box values default to -1, unlike the decor fractions, which default to values
  /// between 0 and 1.
  /// </summary>
  public double AvatarNormX { get; set; } = -1;
  public double AvatarNormY { get; set; } = -1;
  public double AvatarNormW { get; set; } = -1;
  public double AvatarNormH { get; set; } = -1;
  public bool AvatarVisible { get; set; } = true;
  // free | contain | cover
  public string AvatarFitMode { get; set; } = "free";
  public int AvatarFitScalePercent { get; set; } = 100;
  public List<TextLayerDocument> TextLayers { get; set; } = new();

  public string DecorText { get; set; } = "";
  public double DecorTextX { get; set; } = 0.04;
  public double DecorTextY { get; set; } = 0.04;
  public double DecorTextW { get; set; } = 0.50;
  public double DecorTextH { get; set; } = 0.10;
  public bool DecorTextVisible { get; set; } = true;
  public string DecorTextFont { get; set; } = "Segoe UI";
  // left | center | right
  public string DecorTextAlign { get; set; } = "left";
  public bool DecorTextOutline { get; set; } = true;
  public string DecorTextOutlineColor { get; set; } = "#FF000000";
  public int DecorTextOutlineSize { get; set; } = 2;
  public double DecorTextOpacity { get; set; } = 1;
  public int DecorTextFontSize { get; set; } = 42;

  public string DecorTextColor { get; set; } = "#FFF5F7FB";

  public double DecorFrameX { get; set; } = 0.65;
  public double DecorFrameY { get; set; } = 0.65;
  public double DecorFrameW { get; set; } = 0.32;
  public double DecorFrameH { get; set; } = 0.32;
  public string DecorFrameColor { get; set; } = "#CC111827";
  public string DecorFrameBorderColor { get; set; } = "#FFFFFFFF";
  public double DecorFrameOpacity { get; set; } = 1.0;
  /// <summary>
  /// These have no initializer, so border size and corner radius start at 0.
  /// </summary>
  public int DecorFrameBorderSize { get; set; }
  public int DecorFrameCornerRadius { get; set; }
  public string DecorFrameBorderColor2 { get; set; } = "#FFFF5C8D";
  public bool DecorFrameFillTransparent { get; set; } = false;
  public bool DecorFrameBorderGradient { get; set; } = false;
  public bool DecorFrameLockRatio { get; set; } = true;

  /// <summary>
  /// The frame starts hidden, while the decor text starts visible.
  /// </summary>
  public bool DecorFrameVisible { get; set; } = false;

  public List<string> ZOrderKeys { get; set; } = new();
  public List<string> LockedKeys { get; set; } = new();
  /// <summary>
  /// Built with an ordinal case-insensitive comparer, so two keys that differ only in case name the
  /// same rotation entry.
  /// </summary>
  public Dictionary<string, double> LayerRotations { get; set; } = new(StringComparer.OrdinalIgnoreCase);

  public List<LayerGroupDocument> LayerGroups { get; set; } = new();

  public List<LayerRuleDocument> LayerRules { get; set; } = new();

  public List<LayerAnimationDocument> LayerAnimations { get; set; } = new();

  public List<AudioChannelPref> AudioChannels { get; set; } = new();
}

// Audio routing for one channel, keyed by the sender's audio SourceId.
public sealed class AudioChannelPref
{
  public string SourceId { get; set; } = "";
  /// <summary>
  /// Starts at 100 and unmuted; muting is a separate flag, so toggling it needs no change to the
  /// volume.
  /// </summary>
  public double VolumePercent { get; set; } = 100;
  public bool Muted { get; set; }
}
