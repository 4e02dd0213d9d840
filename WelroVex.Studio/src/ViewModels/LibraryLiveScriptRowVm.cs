/*
 * Turns one remote live-script list item into display strings for a library row. The name, style
 * code, avatar labels and update labels are computed once in the constructor. The counts,
 * ModeLabel and ModeShortLabel read the wrapped Script on each access. The style code and the mode
 * title both come from ScriptDiagram.TemplateFor using the script's mode and play order. The short
 * mode label is looked up from that code through HomeSessionCardVm.
 */
using System.Windows.Media;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.ViewModels;

public sealed class LibraryLiveScriptRowVm
{
    public LibraryLiveScriptRowVm(RemoteLiveScriptListItem s, ImageSource? poster)
    {
        Script = s;
        Name = s.Name;
        // This is an exact, case-sensitive comparison, so any other mode value counts as not
        // lipsync.
        IsLipsync = s.Mode == "lipsync";
        ScriptStyle = Domain.Host.ScriptDiagram.TemplateFor(s.Mode, s.PlayOrder).Code;
        AvatarLabel = string.IsNullOrWhiteSpace(s.AvatarName)
            ? "Chỉ video tải lên"
            : $"Avatar {s.AvatarName}";
        AvatarName = string.IsNullOrWhiteSpace(s.AvatarName)
            ? "Video tải lên"
            : s.AvatarName.Trim();
        // The timestamp is converted to local time; the full label carries date and time, and the
        // short one only the date.
        UpdatedLabel = $"Cập nhật {s.UpdatedAt.ToLocalTime():dd/MM/yyyy HH:mm}";
        UpdatedShortLabel = $"Sửa {s.UpdatedAt.ToLocalTime():dd/MM/yyyy}";
        Poster = poster;
    }

    public RemoteLiveScriptListItem Script { get; }
    public Guid Id => Script.Id;
    public string Name { get; }
    public bool IsLipsync { get; }
    public string ScriptStyle { get; }
    public string ModeLabel => Domain.Host.ScriptDiagram.TemplateFor(Script.Mode, Script.PlayOrder).Title;
    public string AvatarLabel { get; }
    public string AvatarName { get; }
    public string UpdatedLabel { get; }
    public string UpdatedShortLabel { get; }
    public ImageSource? Poster { get; }
    public bool HasPoster => Poster is not null;
    public string ModeShortLabel => HomeSessionCardVm.ScriptStyleShortLabel(ScriptStyle);
    public int ClipCount => Script.ClipCount;
    public int ProductCount => Script.ProductCount;
    public int LineCount => Script.LineCount;
    public bool IsUsed => Script.SessionCount > 0;
    public string SessionLabel => $"{Script.SessionCount} phiên";

    public string CountsLabel
    {
        get
        {
            // The label is rebuilt on each read, and the line count is added only for lipsync
            // scripts. For example, 3 clips, 2 products, no sessions and not lipsync give three
            // parts joined by " · ".
            var parts = new List<string>
            {
                $"{Script.ClipCount} video",
                $"{Script.ProductCount} sản phẩm",
            };
            if (IsLipsync)
                parts.Add($"{Script.LineCount} câu");
            parts.Add(Script.SessionCount > 0
                ? $"dùng trong {Script.SessionCount} phiên"
                : "chưa dùng trong phiên nào");
            return string.Join(" · ", parts);
        }
    }
}
