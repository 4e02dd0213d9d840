namespace WelroVex.Studio.ViewModels;

/// <summary>Web addresses the studio derives from the backend it is signed in to.</summary>
public static class StudioApiDefaults
{
    /// <summary>Public site, used when the backend URL is not usable.</summary>
    private const string SiteOrigin = "https://www.hostedcast.example";

    /// <summary>
    /// The web account pages served next to the backend, ending in "#/" so a page route can be
    /// appended (e.g. + "billing").
    /// </summary>
    public static string WebAccountUrl(string? backendUrl)
    {
        var origin = Uri.TryCreate(backendUrl?.Trim(), UriKind.Absolute, out var u)
                     && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? u.GetLeftPart(UriPartial.Authority)
            : SiteOrigin;
        return origin + "/account/#/";
    }
}
