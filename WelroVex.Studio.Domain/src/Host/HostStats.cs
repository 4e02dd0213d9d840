/*
 * Keeps running counters for one live-host session. Each Record method raises one or more session
 * totals and stamps UpdatedUtc. A comment, a clip play or a spoken reply also raises a per-product
 * row, which Product finds or creates. Rows are keyed by the product Guid in "D" form and capped
 * at MaxProducts. Once the cap is reached, new products go uncounted, while existing rows keep
 * counting. TopProducts orders the rows for display, Clone gives an independent copy, and Reset
 * zeroes everything.
 */
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Host;

/// Session scoreboard: how hard the host is working.
///
/// This covers comments that matched NO product too — those are usually the
/// most interesting ones ("shop giao ở Đà Nẵng không").
public sealed class HostSessionStats
{
    public int Comments { get; set; }
    /// Comments that looked like a question, or that matched a product.
    public int Questions { get; set; }
    /// How many times a buyer asked to see the host.
    public int ClipRequests { get; set; }
    public int ClipPlays { get; set; }

    /// Replies that were actually spoken.
    public int Replies { get; set; }
    /// Replies held awaiting approval.
    public int RepliesHeld { get; set; }

    /// Lines the writer wrote, regardless of whether they were spoken.
    public int VoiceLines { get; set; }

    /// Questions that were answered in writing.
    public int TextReplies { get; set; }

    public void RecordTextReply()
    {
        TextReplies++;
        Touch();
    }

    /// Rough credit spend, charges collapsed to int.
    public int Credits { get; set; }

    public DateTimeOffset? UpdatedUtc { get; set; }

    /// <summary>
    /// Questions, RepliesHeld and Credits are not checked here, so a session whose only activity is
    /// RecordReply calls still counts as empty.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => Comments == 0 && ClipRequests == 0 && ClipPlays == 0 && Replies == 0 && VoiceLines == 0 && TextReplies == 0;

    public void RecordComment(Guid? productId, string? productName, bool isQuestion)
    {
        Comments++;
        // A comment tied to a product counts as a question even when isQuestion is false.
        if (isQuestion || productId is not null)
        {
            Questions++;
        }

        var row = Product(productId, productName);
        if (row is not null)
        {
            row.Asks++;
        }

        Touch();
    }

    public void RecordClipRequest()
    {
        ClipRequests++;
        Touch();
    }

    public void RecordClipPlay(Guid? productId, string? productName)
    {
        ClipPlays++;
        var row = Product(productId, productName);
        if (row is not null)
        {
            row.ClipPlays++;
        }

        Touch();
    }

    /// <summary>
    /// Only the spend and the held count change here; Replies rises only through RecordReplySpoken.
    /// Negative credits are clamped, so RecordReply(-5, false) leaves Credits unchanged.
    /// </summary>
    public void RecordReply(int credits, bool held)
    {
        Credits += Math.Max(0, credits);
        if (held)
        {
            RepliesHeld++;
        }

        Touch();
    }

    public void RecordReplySpoken(Guid? productId, string? productName)
    {
        Replies++;
        var row = Product(productId, productName);
        if (row is not null)
        {
            row.Replies++;
        }

        Touch();
    }

    public void RecordVoiceLine()
    {
        VoiceLines++;
        Touch();
    }

    public List<HostProductStat> Products { get; set; } = new();

    /// <summary>
    /// Rows with equal Asks are ordered by plays plus replies, then by name under the current
    /// culture ignoring case. For example, two rows with 4 asks each, one with 1 play and one with
    /// 2 plays plus 1 reply, list the second first.
    /// </summary>
    public IReadOnlyList<HostProductStat> TopProducts(int count) =>
        Products
            .OrderByDescending(p => p.Asks)
            .ThenByDescending(p => p.ClipPlays + p.Replies)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(count)
            .ToList();

    public void Reset()
    {
        Comments = Questions = ClipRequests = ClipPlays = Replies = RepliesHeld = VoiceLines = TextReplies = Credits = 0;
        Products.Clear();
        UpdatedUtc = null;
    }

    /// <summary>
    /// Each product row is rebuilt as a new object, so changing the copy's rows never alters this
    /// session's rows.
    /// </summary>
    public HostSessionStats Clone() => new()
    {
        Comments = Comments, Questions = Questions,
        ClipRequests = ClipRequests, ClipPlays = ClipPlays,
        Replies = Replies, RepliesHeld = RepliesHeld,
        VoiceLines = VoiceLines, TextReplies = TextReplies,
        Credits = Credits, UpdatedUtc = UpdatedUtc,
        Products = Products.Select(p => new HostProductStat { ProductId = p.ProductId, Name = p.Name, Asks = p.Asks, ClipPlays = p.ClipPlays, Replies = p.Replies }).ToList()
    };

    public const int MaxProducts = 50;

    private HostProductStat? Product(Guid? productId, string? name)
    {
        if (productId is not { } id)
        {
            return null;
        }

        var key = id.ToString("D");
        // A linear scan, bounded by MaxProducts.
        var row = Products.FirstOrDefault(x => string.Equals(x.ProductId, key, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            // At the cap an unseen product gets null, so callers skip its per-product count while
            // session totals still rise.
            if (Products.Count >= MaxProducts)
            {
                return null;
            }

            row = new HostProductStat { ProductId = key };
            Products.Add(row);
        }

        // A blank name keeps the earlier name, and the latest non-blank name wins.
        if (!string.IsNullOrWhiteSpace(name))
        {
            row.Name = name.Trim();
        }

        return row;
    }

    private void Touch() => UpdatedUtc = DateTimeOffset.UtcNow;
}

public sealed class HostProductStat
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Asks { get; set; }
    public int ClipPlays { get; set; }
    public int Replies { get; set; }
}
