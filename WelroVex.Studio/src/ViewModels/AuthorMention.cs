namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Visual @mention prefix for feed rows.
/// </summary>
internal static class AuthorMention
{
    public static string At(string author) =>
        "@" + (author ?? "").Trim().TrimStart('@');
}
