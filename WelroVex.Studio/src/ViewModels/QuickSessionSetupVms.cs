/*
 * Selectable wrappers for setting up a quick session. Product and avatar items each carry an
 * observable IsSelected that raises change notifications when a selection is toggled. Their other
 * values come through from the wrapped row or avatar record. The two script-template classes
 * expose a template's fields; LiveScriptTemplateVm also keeps one static Catalog built once from
 * ScriptDiagram.Templates. ScriptTemplateChoiceVm adds a fixed enabled flag and tip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.ViewModels;

public sealed partial class QuickSessionProductVm : ObservableObject
{
    public QuickSessionProductVm(LibraryProductRowVm row)
    {
        Row = row;
    }

    public LibraryProductRowVm Row { get; }
    /// <summary>
    /// The Id is read through the wrapped library row, so it always matches the product it shows.
    /// </summary>
    public Guid Id => Row.Product.Id;

    [ObservableProperty]
    private bool _isSelected;
}

public sealed partial class QuickSessionAvatarVm : ObservableObject
{
    public QuickSessionAvatarVm(RemoteAiAvatarListItem avatar, HomeAvatarSampleVm card)
    {
        Avatar = avatar;
        Card = card;
    }

    public RemoteAiAvatarListItem Avatar { get; }
    public HomeAvatarSampleVm Card { get; }
    public string Id => Avatar.Id;
    public string Name => Avatar.Name;
    public bool IsLipsync => Avatar.Mode == "lipsync";
    public bool IsPrivate => Avatar.IsPrivate;
    /// <summary>
    /// Takes the first character of the trimmed name in upper case; " an" gives "A", and a blank
    /// name gives "?".
    /// </summary>
    public string Initials => string.IsNullOrWhiteSpace(Avatar.Name)
        ? "?" : Avatar.Name.Trim()[..1].ToUpperInvariant();
    /// <summary>
    /// Lipsync avatars show the mode label in place of a clip count; a non-lipsync, non-private
    /// avatar with 3 clips reads "3 video · Mẫu".
    /// </summary>
    public string MetaLabel =>
        $"{(IsLipsync ? "Nhép miệng" : $"{Avatar.ClipCount} video")}{(IsPrivate ? " · Của bạn" : " · Mẫu")}";

    [ObservableProperty]
    private bool _isSelected;
}

public sealed class LiveScriptTemplateVm
{
    public LiveScriptTemplateVm(ScriptTemplate template) { Template = template; }

    /// <summary>Every script kind card, in the catalog's order.</summary>
    public static IReadOnlyList<LiveScriptTemplateVm> Catalog { get; } =
        ScriptDiagram.Templates.Select(t => new LiveScriptTemplateVm(t)).ToList();
    public ScriptTemplate Template { get; }
    public string Code => Template.Code;
    public string Title => Template.Title;
    public string Subtitle => Template.Subtitle;
    public string Description => Template.Description;
    public string BestFor => Template.BestFor;
    public string Icon => Template.Icon;
    public IReadOnlyList<string> Flow => Template.Flow;
}

public sealed class ScriptTemplateChoiceVm
{
    public ScriptTemplateChoiceVm(ScriptTemplate template, bool enabled, string tip)
    {
        Template = template;
        IsEnabled = enabled;
        Tip = tip;
    }

    public ScriptTemplate Template { get; }
    public string Title => Template.Title;
    public string Subtitle => Template.Subtitle;
    public bool IsEnabled { get; }
    public string Tip { get; }

    /// <summary>
    /// Returning Title lets controls that show an item as plain text display the template's title.
    /// </summary>
    public override string ToString() => Title;
}
