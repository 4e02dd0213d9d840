/*
 * Wraps a CommentReplyPlan as a bindable row, copying the comment's identity and text and the
 * draft's intent, suggestion and approval flag when it is built. The suggestion, approval, speak
 * permission, status and spoken state are observable, so the row can change after creation. A
 * feed-only factory builds a placeholder plan so raw chat can use the same constructor. A static
 * helper downloads and decodes an avatar into a frozen bitmap and returns null on any failure; the
 * class itself never assigns AvatarImage or HasAvatarImage.
 */
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.ViewModels;

public partial class CommentItemVm : ObservableObject
{
    public CommentItemVm(CommentReplyPlan plan)
    {
        Plan = plan;
        CommentId = plan.Comment.CommentId;
        Author = plan.Comment.Author;
        Message = plan.Comment.Message;
        AvatarUrl = plan.Comment.AuthorAvatarUrl;
        Intent = plan.Draft.Intent;
        Suggestion = plan.Draft.Suggestion;
        Mode = plan.Mode;
        Reason = plan.Reason;
        NeedsApproval = plan.Draft.NeedsApproval;
        // Speaking is allowed when the plan says to speak, or when the draft still needs approval.
        CanSpeak = plan.ShouldSpeak || plan.Draft.NeedsApproval;
        StatusLine = $"{plan.Mode} · {plan.Reason} · {plan.Draft.Intent}";
        var author = (Author ?? "").TrimStart('@').Trim();
        // The initial is the first UTF-16 char upper-cased with the invariant culture, and an
        // empty author gives "?".
        Initial = string.IsNullOrEmpty(author) ? "?" : char.ToUpperInvariant(author[0]).ToString();
    }

    /// <summary>Feed-only row (raw chat before deterministic reply stage).</summary>
    public static CommentItemVm FromFeedOnly(LiveComment comment)
    {
        // A placeholder draft and an empty knowledge gate let a raw feed comment pass through the
        // plan-based constructor.
        var draft = new CommentReplyDraft("feed", 0, "", "feed", false, false,
            new PolicyCheckResult("ok", "", Array.Empty<string>()), "stage2-light");
        var gate = new SessionKnowledgeGateResult(false, Array.Empty<string>());
        var plan = new CommentReplyPlan(comment, draft, "feed", false, "stage2-light", gate);
        return new CommentItemVm(plan);
    }

    public CommentReplyPlan Plan { get; }
    public string CommentId { get; }
    public string Author { get; }
    public string Message { get; }
    public string AvatarUrl { get; }
    public string Initial { get; }
    public string Intent { get; }
    public string Mode { get; }
    public string Reason { get; }

    /// <summary>Best-effort avatar download → frozen bitmap.</summary>
    public static ImageSource? TryLoadAvatarFrozen(string? url, int decodePx = 56)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return null;
        var scheme = uri.Scheme;
        // Only http and https are fetched; any other absolute scheme, such as file, returns null.
        if (scheme is not ("http" or "https"))
            return null;
        try
        {
            // A new client with an 8-second timeout is created for each call, and GetResult blocks
            // the calling thread until the download ends.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var bytes = http.GetByteArrayAsync(uri).GetAwaiter().GetResult();
            if (bytes.Length == 0)
                return null;
            using var stream = new MemoryStream(bytes);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = stream;
            bmp.DecodePixelWidth = decodePx;
            // With OnLoad the whole stream is read during EndInit, so the MemoryStream can be
            // disposed after return; IgnoreImageCache bypasses any cached copy.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bmp.EndInit();
            // Freezing lets the bitmap built on this thread be used by the UI thread.
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            // Any failure, such as a timeout, a network error or bytes that cannot be decoded,
            // yields null instead of an exception.
            return null;
        }
    }

    [ObservableProperty] private string _suggestion;
    [ObservableProperty] private bool _needsApproval;
    [ObservableProperty] private bool _canSpeak;
    [ObservableProperty] private string _statusLine;
    [ObservableProperty] private bool _spoken;

    [ObservableProperty] private ImageSource? _avatarImage;
    [ObservableProperty] private bool _hasAvatarImage;
}
