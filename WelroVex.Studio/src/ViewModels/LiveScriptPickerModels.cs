/*
 * Supplies picker items for choosing an avatar and script options. The two records override
 * ToString so that controls rendering items as text show their name or label.
 * LiveScriptAvatarChoiceVm treats a null Id as the create-new entry and maps it to CreateNewKey
 * through SelectKey, so every entry has a string key. It derives its initial and meta line once
 * from the constructor arguments, and only IsSelected raises change notifications.
 */
using WelroVex.Studio.Domain.Host;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed record LiveScriptAvatarOption(string? Id, string Name, bool CanManage = false)
{
    public override string ToString() => Name;
}

public sealed record LiveScriptOption(string Code, string Label)
{
    public override string ToString() => Label;
}

public sealed partial class LiveScriptAvatarChoiceVm : ObservableObject
{
    public const string CreateNewKey = "__create_new__";

    [ObservableProperty] private bool _isSelected;

    public LiveScriptAvatarChoiceVm(
        string? id,
        string name,
        string ageLabel = "",
        string gender = "",
        ImageSource? poster = null,
        bool isPrivate = false)
    {
        Id = id;
        Name = name;
        IsPrivate = isPrivate;
        SectionTitle = "";
        Poster = poster;
        // Uses the first character of the trimmed name, upper-cased; a blank name shows "?".
        Initial = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[..1].ToUpperInvariant();
        // Blank parts are dropped, so age "25-30" with no gender gives "25-30 tuổi", and with
        // neither the MetaLine is empty.
        var bits = new List<string> { gender, string.IsNullOrWhiteSpace(ageLabel) ? "" : $"{ageLabel} tuổi" }
            .Where(x => !string.IsNullOrWhiteSpace(x));
        MetaLine = string.Join(" · ", bits);
    }

    public static LiveScriptAvatarChoiceVm CreateNew() =>
        new(null, "Tạo avatar mới");

    public static LiveScriptAvatarChoiceVm FromSample(HomeAvatarSampleVm a) =>
        new(
            a.Id,
            a.Name,
            a.AgeRangeLabel,
            a.Gender,
            a.HasThumbnail ? a.Thumbnail : null,
            a.IsPrivate);

    public string? Id { get; }
    public string Name { get; }
    public bool IsPrivate { get; }
    public string SelectKey => Id ?? CreateNewKey;
    /// <summary>
    /// Empty by default, which keeps HasSectionTitle false until a caller assigns a group header.
    /// </summary>
    public string SectionTitle { get; set; }
    public bool HasSectionTitle => SectionTitle.Length > 0;
    public string ListSubtitle => IsCreateNew
        ? "Soạn video và lời thoại ở Avatar AI"
        : HasMeta ? MetaLine : OwnerLabel;
    public bool IsCreateNew => Id is null;
    public ImageSource? Poster { get; }
    public bool HasPoster => Poster is not null;
    public string Initial { get; }
    public string OwnerLabel => IsCreateNew
        ? "Quay video của host và tạo avatar"
        : IsPrivate
            ? "Avatar của bạn"
            : "Avatar mẫu";
    public string MetaLine { get; }
    public bool HasMeta => MetaLine.Length > 0;
    public string Subtitle => HasMeta ? $"{OwnerLabel} · {MetaLine}" : OwnerLabel;
    public override string ToString() => Name;
}
