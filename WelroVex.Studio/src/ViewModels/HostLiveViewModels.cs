/*
 * View models for the live host panel and the colour and alignment pickers. HostSuggestionVm keeps
 * its reply, warning and ask count as observable fields and computes its labels from the Kind
 * string. Its change hooks also raise notifications for the computed properties that depend on
 * those fields. The other types hold fixed values, except for the IsSelected flag on colour chips.
 */
using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed partial class HostSuggestionVm : ObservableObject
{
    /// <summary>
    /// Each instance gets a new GUID in 32-hex-digit "N" form, so two suggestions with identical
    /// text still have distinct ids.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _replyText = "";

    [ObservableProperty]
    private string _warning = "";

    /// <summary>
    /// AskCount starts at 1, so AskLabel stays empty until a second ask raises it.
    /// </summary>
    [ObservableProperty]
    private int _askCount = 1;

    public HostSuggestionVm(string kind, string author, string comment, Guid? productId, string productName)
    {
        Kind = kind;
        Author = author;
        Comment = comment;
        ProductId = productId;
        ProductName = productName;
    }

    public string Kind { get; }
    public string Author { get; }
    public string Comment { get; }
    public bool IsTest { get; init; }
    public System.Guid? ProductId { get; }
    public string ProductName { get; }

    public bool IsClip => Kind == "clip";
    public bool IsVoice => Kind == "voice";
    public bool IsText => Kind == "text";
    /// <summary>
    /// Kind is checked in the order clip, then text, and only after that ReadBySeller. For example,
    /// Kind "voice" with ReadBySeller false gives "Voice".
    /// </summary>
    public string KindLabel => IsClip ? "Chuyển clip" : IsText ? "Chữ" : ReadBySeller ? "Bạn đọc" : "Voice";
    public bool ReadBySeller { get; init; }
    public string Header => AuthorMention.At(Author) + ": " + Comment;
    /// <summary>
    /// Follows the same order of checks as KindLabel.
    /// </summary>
    public string ActionLabel => IsClip ? "Phát video" : IsText ? "Gửi" : ReadBySeller ? "Đã trả lời" : "Phát voice";
    public string ClipLine => "→ Phát video " + ProductName;
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    /// <summary>
    /// AskCount 3 gives "3 lượt hỏi". A count of 0 or 1 gives an empty string.
    /// </summary>
    public string AskLabel => AskCount <= 1 ? "" : $"{AskCount} lượt hỏi";

    /// <summary>
    /// HasWarning and AskLabel are computed and have no backing field. Without these hooks,
    /// bindings to them would keep showing stale values.
    /// </summary>
    partial void OnWarningChanged(string value) => OnPropertyChanged(nameof(HasWarning));
    partial void OnAskCountChanged(int value) => OnPropertyChanged(nameof(AskLabel));
}

public sealed record HostStatRowVm(string Name, string Detail);

public sealed partial class LayerColorChipVm : ObservableObject
{
    public LayerColorChipVm(string id, string label, string? swatch = null)
    {
        Id = id;
        Label = label;
        // A null swatch falls back to the colour name "Transparent".
        Swatch = swatch ?? "Transparent";
    }

    public string Id { get; }
    public string Label { get; }
    public string Swatch { get; }
    /// <summary>
    /// An empty Id marks the chip as the none entry.
    /// </summary>
    public bool IsNone => Id.Length == 0;

    [ObservableProperty]
    private bool _isSelected;
}

public sealed class ColorPresetVm
{
    public ColorPresetVm(string hex, string? label = null)
    {
        Hex = hex;
        // When no label is given, the hex string itself is used as the label.
        Label = label ?? hex;
        Swatch = Controls.ColorFill.Swatch(hex);
    }

    public string Hex { get; }
    public string Label { get; }
    public Brush Swatch { get; }
    public bool IsNone => Controls.ColorFill.IsNone(Hex);

    private static string NormalizeHex(string hex)
    {
        hex = hex.Trim();
        if (!hex.StartsWith('#')) hex = "#" + hex;
        return hex;
    }
}

public sealed class AlignOptionVm
{
    public AlignOptionVm(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }

    public override string ToString() => Label;
}
