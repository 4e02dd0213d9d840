/*
 * Tests ScriptDiagram and VoiceLineSplitter. ScriptDiagram maps a mode and play order to a
 * template card, puts a clip kind into a lane, and lists required lanes that have no clip.
 * VoiceLineSplitter cuts script text into voice lines at sentence ends, within a short and a long
 * length limit.
 */
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Voice;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class ScriptTextTests
{
    [Theory]
    [InlineData("lipsync", "clips", "lipsync")]
    [InlineData("video", "cycle", "cycle")]
    [InlineData("video", "clips", "clips")]
    [InlineData("video", null, "sequential")]
    public void Each_mode_and_play_order_has_its_template_card(string mode, string? playOrder, string code)
    {
        // TemplateFor returns the very instance TemplateOf gives for that code. A null play order
        // in video mode gives the sequential card.
        Assert.Equal(code, ScriptDiagram.TemplateFor(mode, playOrder!).Code);
        Assert.Same(ScriptDiagram.TemplateOf(code), ScriptDiagram.TemplateFor(mode, playOrder!));
    }

    /// <summary>
    /// A null lane means no lane in that play order's scope takes the clip, as with a shared faq
    /// clip under clips.
    /// </summary>
    [Theory]
    [InlineData("cycle", "intro", false, false, "opening")]
    [InlineData("cycle", "", false, false, "intro")]
    [InlineData("cycle", "product", true, false, "assistant")] // a muted clip takes the silent lane
    [InlineData("clips", "reply_ai", false, true, "reply_ai")]
    [InlineData("clips", "faq", false, true, null)]
    [InlineData("sequential", "faq", true, true, "shared")]
    public void A_clip_lands_in_the_first_lane_of_its_scope_that_holds_it(
        string playOrder, string kind, bool silent, bool shared, string? lane)
    {
        Assert.Equal(lane, ScriptDiagram.LaneOf(playOrder, kind, silent, shared)?.Key);
    }

    [Fact]
    public void Required_lanes_without_a_clip_are_reported_per_product()
    {
        // Per-product clip lists plus a shared list. Missing lanes carry a product index, with -1
        // for shared lanes: the second product (index 1) has no intro, and no shared reply_general
        // clip exists.
        var missing = ScriptDiagram.Missing("clips",
            [[("product", false)], [("reply_promo", false)]],
            [("reply_ai", false)]);
        // A muted product clip does not fill the cycle's intro lane, so product 0 is reported.
        var mutedIntro = ScriptDiagram.Missing("cycle", [[("product", true)]], []);

        Assert.Equal([("intro", 1), ("reply_general", -1)], missing.Select(m => (m.Lane.Key, m.Product)));
        Assert.Equal([("intro", 0)], mutedIntro.Select(m => (m.Lane.Key, m.Product)));
        Assert.Null(ScriptDiagram.TemplateOf("karaoke"));
    }

    [Fact]
    public void Script_text_is_split_into_voice_lines_at_sentence_ends()
    {
        // "Xin chào cả nhà." is 16 characters, under 20, so it joins the next sentence. The
        // newline starts a new line, runs of spaces collapse, and the dot in "3.14" is not a
        // sentence end.
        var lines = VoiceLineSplitter.Split("Xin chào cả nhà.   Hôm nay shop có áo mới.\nGiá chỉ 3.14 triệu thôi nhé!", 20, 50);
        // "Ok." is too short to stand alone and is appended to the preceding sentence.
        var merged = VoiceLineSplitter.Split("Một câu khá dài để đủ ngưỡng. Ok.", 20, 50);

        Assert.Equal(["Xin chào cả nhà. Hôm nay shop có áo mới.", "Giá chỉ 3.14 triệu thôi nhé!"], lines);
        Assert.Equal(["Một câu khá dài để đủ ngưỡng. Ok."], merged);
        Assert.Empty(VoiceLineSplitter.Split(" \n\t "));
        Assert.Empty(VoiceLineSplitter.Split(null));
    }

    [Fact]
    public void An_overlong_sentence_is_cut_at_a_late_comma_else_hard()
    {
        // With a 30-character limit the first piece ends at the comma after 25 characters. The
        // remaining 29 characters fit on one line.
        var atComma = VoiceLineSplitter.Split("aaaa bbbb cccc dddd eeee, ffff gggg hhhh iiii jjjj kkkk", 100, 30);
        // Seventy characters with no break point are cut hard into 30, 30 and 10.
        var hard = VoiceLineSplitter.Split(new string('x', 70), 100, 30);

        Assert.Equal(["aaaa bbbb cccc dddd eeee,", "ffff gggg hhhh iiii jjjj kkkk"], atComma);
        Assert.Equal([30, 30, 10], hard.Select(l => l.Length));
    }
}
