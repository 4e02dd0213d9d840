/*
 * Tests how live comments are read and answered with clips. HostCommentMatcher folds text to plain
 * lower-case words, then matches it to a lineup product, a switch request or a question.
 * ClipReplyRouter sorts a comment into a reply route and maps routes to reply clip groups.
 * ReplyClipPlanner picks catalogue clips for answers, product switches and topic pitches,
 * preferring the product on air.
 */
using WelroVex.Studio.Domain.Host;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class HostRoutingTests
{
    /// <summary>
    /// Positions 1 to 3 are what "sp N" comments refer to. Two names share "jean" and two share
    /// "áo", which the tie cases rely on.
    /// </summary>
    private static readonly HostProduct[] Lineup =
    [
        new(Guid.NewGuid(), "Áo thun cotton", 1),
        new(Guid.NewGuid(), "Quần jean nam", 2),
        new(Guid.NewGuid(), "Áo khoác jean", 3),
    ];

    /// <summary>
    /// Folding strips diacritics (Đ becomes d), turns punctuation and hyphens into word breaks,
    /// collapses runs of spaces and trims. Text with no letters becomes empty.
    /// </summary>
    [Theory]
    [InlineData("Khuyến mãi gì vậy shop?", "khuyen mai gi vay shop")]
    [InlineData("  ĐẦM-Xòe!! size  M ", "dam xoe size m")]
    [InlineData("?!", "")]
    public void Comments_are_folded_to_plain_lower_case_words(string text, string normalized)
    {
        Assert.Equal(normalized, HostCommentMatcher.Normalize(text));
    }

    [Theory]
    [InlineData("sp 2 còn không", 2)]                 // position reference
    [InlineData("sp 9 màu cotton", 1)]                // unknown position falls through to names
    [InlineData("cho mình xem quần jean nam với", 2)] // whole name contained
    [InlineData("khoác jean đẹp", 3)]                 // two shared words
    [InlineData("cotton", 1)]                         // one word no other name has
    [InlineData("jean", 0)]                           // tie: stays on the product on screen
    [InlineData("giá bao nhiêu", 0)]                  // only filler words
    public void A_comment_names_a_product_only_when_it_is_clear(string comment, int position)
    {
        var match = HostCommentMatcher.MatchProduct(comment, Lineup);

        // Position 0 in the data stands for no match, meaning the product on screen stays.
        Assert.Equal(position == 0 ? null : Lineup[position - 1].Id, match);
    }

    /// <summary>
    /// A switch phrase followed by a price word or a question mark counts as a question, not a
    /// switch.
    /// </summary>
    [Theory]
    [InlineData("chuyển sang áo khoác đi", true, false)]
    [InlineData("qua cái áo khoác", true, false)]
    [InlineData("chuyển sang áo khoác bao nhiêu", false, true)]
    [InlineData("cho xem áo khoác?", false, true)]
    [InlineData("đẹp quá", false, false)]
    public void Switch_requests_and_questions_about_the_product_on_screen(string comment, bool isSwitch, bool isQuestion)
    {
        Assert.Equal(isSwitch, HostCommentMatcher.IsSwitchRequest(comment));
        Assert.Equal(isQuestion, HostCommentMatcher.LooksLikeQuestion(comment));
    }

    /// <summary>
    /// A question about being AI outranks a price question in the same comment, and a greeting that
    /// carries a shipping question routes to Unknown. Non-Vietnamese price words also route to
    /// Promo, greetings match regardless of case, and emoji or punctuation alone give None.
    /// </summary>
    [Theory]
    [InlineData("có khuyến mãi không shop", ClipReplyRoute.Promo)]
    [InlineData("giá?", ClipReplyRoute.Promo)]
    [InlineData("berapa harga ni", ClipReplyRoute.Promo)]
    [InlineData("bạn là AI à", ClipReplyRoute.Ai)]
    [InlineData("người thật hay robot, giá bao nhiêu", ClipReplyRoute.Ai)]
    [InlineData("SAID hello", ClipReplyRoute.Greeting)]
    [InlineData("chào shop, ship mấy ngày", ClipReplyRoute.Unknown)]
    [InlineData("haha", ClipReplyRoute.None)]
    [InlineData("👍👍👍 ❤️❤️ !!", ClipReplyRoute.None)]
    public void Comments_are_routed_to_a_reply_kind(string comment, ClipReplyRoute route)
    {
        Assert.Equal(route, ClipReplyRouter.Classify(comment));
    }

    [Fact]
    public void Routes_map_to_reply_groups_and_from_the_status_api()
    {
        // Greeting has no reply group. FromApi trims and ignores case, and unrecognised text maps
        // to None.
        Assert.Equal(ClipReplyGroup.Promo, ClipReplyRouter.GroupOf(ClipReplyRoute.Promo));
        Assert.Null(ClipReplyRouter.GroupOf(ClipReplyRoute.Greeting));
        Assert.Equal(ClipReplyRoute.General, ClipReplyRouter.FromApi(" GENERAL "));
        Assert.Equal(ClipReplyRoute.None, ClipReplyRouter.FromApi("unknown"));
        // The router treats this comment as a question even though it has no question mark.
        Assert.True(ClipReplyRouter.LooksLikeQuestion("boleh pos ke sabah"));
    }

    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

    /// <summary>
    /// A has every role plus two faq clips, faq-shared belongs to no product, B has only a pitch
    /// and C only an outro. The fallback and switch cases depend on this mix.
    /// </summary>
    private static readonly PlannerClip[] Catalog =
    [
        new("a-pitch", "product", A, ["chất liệu"]),
        new("a-open", "intro", A, []),
        new("a-detail", "product", A, ["chất liệu vải", "vải"]),
        new("a-idle", "idle", A, [], IsSilent: true),
        new("a-outro", "outro", A, []),
        new("a-faq1", "faq", A, []),
        new("a-faq2", "faq", A, []),
        new("faq-shared", "faq", null, []),
        new("b-pitch", "product", B, []),
        new("c-outro", "outro", C, []),
    ];

    [Fact]
    public void Reply_clips_prefer_the_product_on_air_and_rotate_by_turn()
    {
        // Turn 3 and turn -1 both select the second of A's two faq clips.
        Assert.Equal("a-faq2", ReplyClipPlanner.Answer(Catalog, A, 3).Path);
        Assert.Equal("a-faq2", ReplyClipPlanner.Answer(Catalog, A, -1).Path);
        // B has no faq clip of its own, so the shared one answers.
        Assert.Equal("faq-shared", ReplyClipPlanner.Answer(Catalog, B, 0).Path);
        Assert.Null(ReplyClipPlanner.Bridge(Catalog, A, 0));
        Assert.True(ReplyClipPlanner.IsSequenceOnly("reply_ai"));
        Assert.False(ReplyClipPlanner.IsSequenceOnly("product"));
    }

    [Fact]
    public void A_switch_wraps_up_the_old_product_then_opens_the_new_one()
    {
        // SectionStart picks A's intro clip over the pitch listed before it.
        Assert.Equal("a-open", ReplyClipPlanner.SectionStart(Catalog, A).Path);
        // A switch plays the old product's outro, then the new product's pitch. With nothing on
        // air only the pitch plays, and a switch to the same product only replays its opener.
        Assert.Equal(["a-outro", "b-pitch"], ReplyClipPlanner.Switch(Catalog, A, B).Select(c => c.Path));
        Assert.Equal(["b-pitch"], ReplyClipPlanner.Switch(Catalog, null, B).Select(c => c.Path));
        Assert.Equal(["a-open"], ReplyClipPlanner.Switch(Catalog, A, A).Select(c => c.Path));
        Assert.Empty(ReplyClipPlanner.Switch(Catalog, A, C)); // C has nothing to open with
    }

    [Fact]
    public void The_longest_topic_phrase_in_the_message_picks_the_pitch_clip()
    {
        // "chất liệu của vải" matches the three-word topic "chất liệu vải" across a one-word gap.
        // That beats the two-word "chất liệu" on a-pitch.
        Assert.Equal("a-detail", ReplyClipPlanner.TopicClip(Catalog, A, "Cho hỏi chất liệu của vải này?").Path);
        Assert.Equal("a-pitch", ReplyClipPlanner.TopicClip(Catalog, A, "chất liệu gì vậy").Path);
        Assert.Null(ReplyClipPlanner.TopicClip(Catalog, A, "vải đẹp"));            // one-word topics never match
        Assert.Null(ReplyClipPlanner.TopicClip(Catalog, A, "chất gì mà hay vậy liệu sao"));   // words too far apart
        // Without a product on air there is no topic clip.
        Assert.Null(ReplyClipPlanner.TopicClip(Catalog, null, "chất liệu"));
    }

    [Fact]
    public void Duplicate_product_ids_cannot_be_matched()
    {
        // Two entries sharing one id, at positions 1 and 2, make MatchProduct throw
        // ArgumentException.
        var twins = new[] { Lineup[0], Lineup[0] with { Position = 2 } };
        Assert.Throws<ArgumentException>(() => HostCommentMatcher.MatchProduct("cotton", twins));
    }
}
