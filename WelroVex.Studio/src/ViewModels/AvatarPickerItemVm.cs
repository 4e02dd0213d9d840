/*
 * Holds one avatar choice for a picker list, with identity and metadata fixed in the constructor,
 * a selection flag and a poster image that can be replaced later. Badge flags and labels are
 * recomputed from that metadata on each read, and SetPoster is the way to change the image so
 * bound views refresh.
 */
using System.Windows.Media;

namespace WelroVex.Studio.ViewModels;

public sealed partial class AvatarPickerItemVm : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;

    public AvatarPickerItemVm(
        string id,
        string name,
        string subtitle,
        bool isCatalog,
        ImageSource? poster = null,
        string? localVideoPath = null,
        MediaCardVm? personalCard = null,
        string gender = "",
        string ageTag = "",
        string industry = "",
        bool isOwnModel = false)
    {
        Id = id;
        Name = name;
        Subtitle = subtitle;
        IsCatalog = isCatalog;
        IsOwnModel = isOwnModel;
        Poster = poster;
        LocalVideoPath = localVideoPath;
        PersonalCard = personalCard;
        // Explicit nulls become empty strings, so the badge checks and AgeRangeLabel never see
        // null.
        Gender = gender ?? "";
        AgeTag = ageTag ?? "";
        Industry = industry ?? "";
        Initials = MakeInitials(name);
    }

    public string Id { get; }
    public string Name { get; }
    public string Subtitle { get; }
    public bool IsCatalog { get; }
    public bool IsPersonal => !IsCatalog;
    public bool IsOwnModel { get; }
    /// <summary>
    /// Own model takes precedence over the catalog flag.
    /// </summary>
    public string SourceLabel => IsOwnModel ? "Của bạn" : (IsCatalog ? "Catalog" : "Cá nhân");
    public string Initials { get; }
    public string Gender { get; }
    public string AgeTag { get; }
    public string Industry { get; }
    public ImageSource? Poster { get; private set; }
    public bool HasPoster => Poster is not null;
    public string? LocalVideoPath { get; set; }
    public MediaCardVm? PersonalCard { get; }
    public bool ShowAgeBadge => !string.IsNullOrWhiteSpace(AgeRangeLabel);
    public bool ShowIndustryBadge => !string.IsNullOrWhiteSpace(Industry);
    public bool ShowMetaBadges => ShowAgeBadge || ShowIndustryBadge;

    /// <summary>Nhãn độ tuổi trên thẻ: "Trung niên (30-50)" → chỉ "30-50"; không trùng nhãn nhóm bên cạnh.</summary>
    public string AgeRangeLabel
    {
        get
        {
            string age = (AgeTag ?? "").Trim();
            if (string.IsNullOrEmpty(age))
            {
                return "";
            }

            int open = age.LastIndexOf('(');
            int close = age.LastIndexOf(')');
            // Needs at least one character between the last parentheses: "Trung niên (30-50)"
            // yields "30-50", while "()" or a missing parenthesis returns the whole trimmed tag.
            if (open >= 0 && close > open + 1)
            {
                return age[(open + 1)..close].Trim();
            }

            return age;
        }
    }

    public void SetPoster(ImageSource? poster)
    {
        Poster = poster;
        OnPropertyChanged(nameof(Poster));
        // HasPoster is computed from Poster, so it needs its own notification.
        OnPropertyChanged(nameof(HasPoster));
    }

    private static string MakeInitials(string name)
    {
        string[] parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            // An empty or whitespace-only name gives "?".
            return "?";
        }

        if (parts.Length == 1)
        {
            // A single word yields up to its first two characters, e.g. "an" becomes "AN".
            return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        }

        // First letters of the first and last words, e.g. "Nguyen Van An" becomes "NA".
        return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }
}
