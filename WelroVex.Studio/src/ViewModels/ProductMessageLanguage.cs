using System.Text.RegularExpressions;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// The language a live-script clip speaks, read from its file name: "intro.en.mp4" is English. A clip
/// whose name carries no language code speaks the base language, Vietnamese.
/// </summary>
public static partial class ProductMessageLanguage
{
    public const string Base = "vi";

    public static string ForClipPath(RemoteLiveScriptClip clip)
    {
        var name = Path.GetFileNameWithoutExtension(clip.ContentPath ?? "");
        var m = LanguageSuffix().Match(name);
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : Base;
    }

    [GeneratedRegex(@"\.([A-Za-z]{2})$")]
    private static partial Regex LanguageSuffix();
}
