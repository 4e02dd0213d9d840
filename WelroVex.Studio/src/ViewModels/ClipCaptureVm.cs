/*
 * Holds the display records for clip capture: a session clip's data, a read-only projection of a
 * queued clip, and kind and product choices whose ToString returns the label a list control shows.
 */
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.ViewModels;

public sealed record SessionClipInfo(
    string ClipId,
    string AssetId,
    string Title,
    string Kind,
    Guid? ProductId,
    string ProductName,
    IReadOnlyList<string> Topics,
    string LocalPath,
    string Transcript = "",
    string Note = "",
    string Role = "",
    bool IsSilent = false)
{
    /// <summary>
    /// Only the exact lowercase code "idle" counts; other casings do not match.
    /// </summary>
    public bool IsIdle => Kind == "idle";
}

public sealed class QueuedClipVm
{
    public QueuedClipVm(QueuedClip clip)
    {
        Id = clip.Id;
        Title = clip.Title;
        // A blank or whitespace product name falls back to the bare title; otherwise product "Tea"
        // and title "Intro" give "Tea · Intro".
        Line = string.IsNullOrWhiteSpace(clip.ProductName) ? clip.Title : $"{clip.ProductName} · {clip.Title}";
        Reason = clip.Reason;
    }

    public string Id { get; }
    public string Title { get; }
    public string Line { get; }
    public string Reason { get; }
}

public sealed record ClipKindOption(string Code, string Label)
{
    /// <summary>The product-video avatar mode, offered beside lip-sync when an avatar is created.</summary>
    public static ClipKindOption VideoGioiThieu { get; } = new("video", "Video giới thiệu");

    public override string ToString() => Label;
}

public sealed record ClipProductOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}
