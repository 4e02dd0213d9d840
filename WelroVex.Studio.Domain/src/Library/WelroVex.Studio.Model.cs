/*
 * Settings for one text layer of a scene, with derived identifiers and transient draw results. The
 * reserved id "text" maps to the legacy key and source, and other ids get prefixed forms. Clone
 * gives a separate copy for editing.
 */
using System;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Library;

public sealed class TextLayerDocument
{
  public const int MaxPerSession = 10;

  public const string LegacyId = "text";

  /// <summary>
  /// Case-sensitive match, so only exactly "box" counts; the default "auto" does not.
  /// </summary>
  public bool IsBoxFit => FitMode == "box";
  public bool FontSizeAuto { get; set; }
  public bool Strikethrough { get; set; }
  public string Template { get; set; }
  public bool CountUpOnPriceChange { get; set; }
  /// <summary>
  /// Template has no initializer and starts null, so a new layer is static; whitespace-only
  /// templates count as static too.
  /// </summary>
  public bool IsDynamic => !string.IsNullOrWhiteSpace(Template);

  /// <summary>
  /// The legacy id matches in any case and always yields "text": "TEXT" gives "text", while "a1"
  /// gives "text:a1".
  /// </summary>
  public static string KeyFor(string id) =>
    string.Equals(id, LegacyId, StringComparison.OrdinalIgnoreCase)
      ? LegacyId
      : $"text:{id}";

  // The legacy layer keeps decor_text; each added layer gets its own decor_text_<id>.
  public static string SourceIdFor(string id) =>
    string.Equals(id, LegacyId, StringComparison.OrdinalIgnoreCase)
      ? "decor_text"
      : $"decor_text_{id}";

  public string Key => KeyFor(Id);
  public string SourceId => SourceIdFor(Id);

  // Transient draw results, never persisted.
  [JsonIgnore] public double? DrawX { get; set; }
  [JsonIgnore] public double? DrawY { get; set; }
  [JsonIgnore] public int? DrawFontSize { get; set; }

  /// <summary>
  /// Shallow copy, but every member is a value type or string, so edits to the copy never reach the
  /// original; the Draw values are copied as well.
  /// </summary>
  public TextLayerDocument Clone() => (TextLayerDocument)MemberwiseClone();

  public string Id { get; set; } = LegacyId;
  public string Text { get; set; } = "";
  public bool Visible { get; set; } = true;
  public double X { get; set; } = 0.04;
  public double Y { get; set; } = 0.04;
  public double W { get; set; } = 0.50;
  public double H { get; set; } = 0.10;
  public string Font { get; set; } = "Segoe UI";
  public string Align { get; set; } = "left";
  public string VAlign { get; set; } = "center";
  public bool Outline { get; set; } = true;
  public string OutlineColor { get; set; } = "#FF000000";
  public int OutlineSize { get; set; } = 2;
  public double Opacity { get; set; } = 1.0;

  public int FontSize { get; set; } = 42;

  public string Color { get; set; } = "#FFF5F7FB";
  public string FitMode { get; set; } = "auto";
  public string Source { get; set; } = "current";
  public string WhenEmpty { get; set; } = "hide";
  public string Fallback { get; set; } = "";
  public string PriceFormat { get; set; } = "vnd";
}
