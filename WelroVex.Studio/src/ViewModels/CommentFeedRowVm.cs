/*
 * Builds one chat feed row from an author, a message, an optional time and an optional id. It
 * normalizes the author and gives the row a letter avatar whose colour is picked by a stable hash
 * into a fixed palette of frozen brushes. Observable AI state (the busy flag, the voice-answered
 * flag and the state text) feeds computed flags. These decide whether the AI action buttons show
 * and whether a voice reply is still allowed, and each setter raises change notifications for the
 * flags that depend on it.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// One visible chat message row.
/// </summary>
public sealed partial class CommentFeedRowVm : ObservableObject
{
    public CommentFeedRowVm(string author, string message, DateTimeOffset? at = null, string? id = null)
    {
        var trimmed = (author ?? "").TrimStart('@').Trim();
        // Leading @ signs and surrounding whitespace are removed, and a null or empty result falls
        // back to "Viewer".
        Author = string.IsNullOrEmpty(trimmed) ? "Viewer" : trimmed;
        Message = message?.Trim() ?? "";
        Initial = FirstLetter(Author);
        AvatarBrush = BrushFor(Initial);
        // A missing timestamp uses the current time, and the label is local time in 24-hour hours
        // and minutes.
        var stamp = (at ?? DateTimeOffset.Now).ToLocalTime();
        TimeLabel = stamp.ToString("HH:mm");
        // Without an id, a fresh GUID written as 32 hex digits without hyphens is used.
        Id = id ?? Guid.NewGuid().ToString("N");
    }

    /// <summary>Stable hue for chat letter avatars.</summary>
    public static Brush BrushFor(string letterOrName)
    {
        var letter = FirstLetter((letterOrName ?? "").Trim());
        if (string.IsNullOrEmpty(letter)) letter = "?";
        // StableHash never returns a negative value, so the modulo always lands inside the
        // 26-entry palette. A single letter A to Z gives its own index, so "C" gives 2 and each
        // letter gets a distinct colour.
        return Palette[StableHash(letter) % Palette.Length];
    }

    public string Id { get; }

    public bool IsTest { get; init; }
    public string Author { get; }
    public string Message { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAiActions))]
    private bool _isAiBusy;

    /// <summary>True after «Đáp AI» speech starts — disable replay buttons on this row.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAiVoice))]
    private bool _voiceAnswered;
    public string Initial { get; }
    public Brush AvatarBrush { get; }
    public string TimeLabel { get; }

    public bool HasAiState => AiState.Length > 0;
    /// <summary>
    /// Only a row whose author is exactly "Bạn" is treated as not coming from a viewer.
    /// </summary>
    public bool IsViewer => Author != "Bạn";
    public bool ShowAiActions => IsViewer && !IsAiBusy;
    public bool CanAiVoice => ShowAiActions && !VoiceAnswered;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiState))]
    [NotifyPropertyChangedFor(nameof(ShowAiActions))]
    private string _aiState = "";

    public string Line => Author + ": " + Message;

    /// <summary>
    /// CanAiVoice depends on IsAiBusy only through ShowAiActions, which the field attribute does
    /// not cover, so the notification is raised here.
    /// </summary>
    partial void OnIsAiBusyChanged(bool value) => OnPropertyChanged(nameof(CanAiVoice));

    private static readonly Brush[] Palette = CreatePalette(
        0x0ea5e9, 0xf76b15, 0xd6a20b, 0x30a46c, 0x12a594, 0x0090ff,
        0x3e63dd, 0x8e4ec6, 0x14b8a6, 0xc2410c, 0x65a30d, 0x0891b2,
        0x7c3aed, 0x84cc16, 0x059669, 0x2563eb, 0xb45309, 0x9333ea,
        0x6366f1, 0x0d9488, 0x4f46e5, 0xca8a04, 0x16a34a, 0x0f766e,
        0x0284c7, 0x6b7280);

    private static Brush[] CreatePalette(params int[] rgb)
    {
        var brushes = new Brush[rgb.Length];
        for (var i = 0; i < rgb.Length; i++)
        {
            var x = rgb[i];
            // Shifts and byte truncation split each 0xRRGGBB integer into its red, green and blue
            // bytes.
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)(x >> 16),
                (byte)(x >> 8),
                (byte)x));
            // A frozen brush is immutable, so one instance can be shared by every row and used
            // across threads.
            brush.Freeze();
            brushes[i] = brush;
        }

        return brushes;
    }

    /// <summary>Stable hash over combining-stripped letters (A–Z map directly).</summary>
    private static int StableHash(string s)
    {
        var clean = new System.Text.StringBuilder();
        // FormD decomposition followed by dropping non-spacing marks makes an accented letter hash
        // like its base letter, so "É" is treated as "E".
        var formD = s.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var ch in formD)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                clean.Append(ch);
        }
        // A single clean letter A to Z returns 0 to 25 directly; anything else falls through to
        // the rolling hash.
        if (clean.Length == 1)
        {
            var c = clean[0];
            if (c is >= 'A' and <= 'Z')
                return clean[0] - 'A';
        }
        unchecked
        {
            var h = 17;
            for (var i = 0; i < clean.Length; i++)
                h = h * 31 + clean[i];
            // Masking off the sign bit keeps an overflowed hash non-negative for the palette
            // modulo.
            return h & int.MaxValue;
        }
    }

    private static string FirstLetter(string s)
    {
        if (string.IsNullOrEmpty(s)) return "?";
        // The first text element is taken rather than the first char, so a surrogate pair or a
        // base letter with its marks stays whole. It is then upper-cased with the current culture.
        var element = System.Globalization.StringInfo.GetNextTextElement(s, 0);
        return element.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }
}
