/*
 * Unit-tests the static choice logic of ModeAPlaylistRunner. PeekNext and PickNext choose the next
 * playlist index from the current index, an optional resume index, a ModeAClipQueue, the loop flag
 * and an optional Random. Queued clips come first, and PickNext consumes queue entries while
 * PeekNext leaves them in place. IsClipFinished decides from a MediaState and the peak position
 * seen whether a clip really played through.
 */
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.ModeA;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

public sealed class PlaylistChoiceTests
{
    private static readonly string[] Clips = ["a.mp4", "b.mp4", "c.mp4", "d.mp4", "e.mp4"];

    [Fact]
    public void A_queued_clip_plays_next_and_the_playlist_resumes_after_it()
    {
        var queue = new ModeAClipQueue();
        // "gone.mp4" is not in the playlist, so PickNext has to discard this head entry.
        queue.Enqueue("gone.mp4", null, null, "stale");
        // Written in upper case yet matched to "e.mp4" at index 4, so queue entries are matched to
        // the playlist without regard to case.
        queue.Enqueue("E.MP4", "Sale", "Áo", "operator");

        var peek = ModeAPlaylistRunner.PeekNext(Clips, 2, null, queue, loop: true);
        Assert.Equal(2, queue.Count); // peeking consumes nothing
        var pick = ModeAPlaylistRunner.PickNext(Clips, 2, null, queue, loop: true);

        Assert.Equal(peek, pick);
        // Clip 2 is on air and the queued clip at index 4 plays next. ResumeIndex 3 is the slot
        // after the clip that was interrupted, and Resumed is false because this is a queued pick.
        Assert.Equal((4, 3, false), (pick.Next, pick.ResumeIndex, pick.Resumed));
        Assert.Equal("operator", pick.Priority!.Reason);
        Assert.Equal(0, queue.Count); // the unplayable head was discarded on the way

        // Once the queued clip is on air and the queue is empty, the saved resume slot 3 is
        // chosen, Resumed is true and the resume index is cleared.
        var back = ModeAPlaylistRunner.PickNext(Clips, 4, pick.ResumeIndex, queue, loop: true);
        Assert.Equal((3, null, true), (back.Next, back.ResumeIndex, back.Resumed));
    }

    [Fact]
    public void The_base_playlist_walks_on_ends_or_wraps_and_shuffle_never_repeats_the_current_clip()
    {
        // Without looping, the walk goes from 0 to 1, and from the last slot it returns -1 for no
        // next clip. With looping it wraps to 0.
        Assert.Equal(1, ModeAPlaylistRunner.PickNext(Clips, 0, null, null, loop: false).Next);
        Assert.Equal(-1, ModeAPlaylistRunner.PickNext(Clips, 4, null, null, loop: false).Next);
        Assert.Equal(0, ModeAPlaylistRunner.PickNext(Clips, 4, null, null, loop: true).Next);
        // A resume pointing at the slot on air is ignored.
        Assert.Equal(3, ModeAPlaylistRunner.PickNext(Clips, 2, 2, null, loop: true).Next);

        var seen = new HashSet<int>();
        // Passing a Random switches to shuffle. Across 200 seeds the current slot 2 is never
        // chosen and each of the other four slots turns up.
        for (var seed = 0; seed < 200; seed++)
        {
            var next = ModeAPlaylistRunner.PickNext(Clips, 2, null, null, loop: true, new Random(seed)).Next;
            Assert.NotEqual(2, next);
            seen.Add(next);
        }
        Assert.Equal([0, 1, 3, 4], seen.Order());
    }

    [Fact]
    public void A_queued_sequence_carries_on_after_its_own_slot()
    {
        var queue = new ModeAClipQueue();
        // continueAfter makes the playlist carry on from the slot after the queued clip's own slot
        // rather than go back to the slot that was on air.
        queue.Enqueue("b.mp4", null, null, "seq", continueAfter: true);

        // Worked example: clip 3 is on air and b.mp4 at index 1 is queued, so Next is 1 and
        // ResumeIndex is 2, not 4.
        var pick = ModeAPlaylistRunner.PickNext(Clips, 3, null, queue, loop: true);

        Assert.Equal((1, 2), (pick.Next, pick.ResumeIndex));
    }

    [Theory]
    [InlineData(false, true, 800, 800, 800, false)]     // duration too short to trust
    [InlineData(true, false, 10_000, 9_400, 0, true)]   // playing into the last 650 ms
    [InlineData(true, false, 10_000, 9_000, 0, false)]  // still playing
    [InlineData(false, true, 10_000, 0, 5_000, true)]   // ended after playing half
    [InlineData(false, true, 10_000, 0, 4_999, false)]  // ended without real progress
    [InlineData(false, false, 10_000, 0, 9_600, true)]  // engine reset, peak reached the end
    [InlineData(false, true, 2_000, 0, 0, true)]        // short clip: ended alone is enough
    public void A_clip_counts_as_finished_only_on_real_progress(
        bool playing, bool ended, long durationMs, long timeMs, long peakMs, bool finished)
    {
        // peakMs is the furthest position seen earlier. It is passed apart from the state because
        // the rows show TimeMs reading 0 once a clip has ended or the engine has reset.
        var state = new MediaState("avatar", playing, ended, durationMs, timeMs);
        Assert.Equal(finished, ModeAPlaylistRunner.IsClipFinished(state, peakMs));
    }
}
