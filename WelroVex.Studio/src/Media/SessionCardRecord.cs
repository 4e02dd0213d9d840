namespace WelroVex.Studio.Media;

/// <summary>
/// One session card of the home page as kept in the local session index, so the cards show at
/// once on the next start, before the backend answers.
/// </summary>
public sealed class SessionCardRecord
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string? ThumbnailPath { get; set; }
    public bool IsPortrait { get; set; } = true;
    public bool ShowYoutube { get; set; }
    public bool ShowTikTok { get; set; }
    public bool ShowShopee { get; set; }
    public bool ShowFacebook { get; set; }

    /// <summary>Start of the last live; null when the session never went live.</summary>
    public DateTimeOffset? LastLiveUtc { get; set; }

    /// <summary>When the record was written (UTC).</summary>
    public DateTime UpdatedUtc { get; set; }
}
