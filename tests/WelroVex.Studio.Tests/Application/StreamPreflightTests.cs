/*
 * Tests StreamPreflight.Evaluate, which runs the go-live checks in a fixed order: broadcast
 * connection, Mode A clips and decor, avatar on program, RTMP destination, then bitrate. It adds a
 * label to Checks for each check passed and stops at the first failure, setting Ok to false and
 * Error to that failure's message. The theory counts the labels to prove how far evaluation got.
 */
using WelroVex.Studio.Application.Streaming;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Tests.Domain;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

public sealed class StreamPreflightTests
{
    [Fact]
    public void A_ready_session_passes_every_check_in_order()
    {
        // TempFolder makes real files, so the file-existence checks find them.
        using var dir = new TempFolder();
        var session = new ModeASession
        {
            Playlist = [dir.File("a.mp4"), dir.File("b.mp4"), Path.Combine(dir.Path, "missing.mp4")],
            DecorLayers = [new DecorLayer { Path = dir.File("bg.png"), IsBackground = true }, new DecorLayer { Path = dir.File("logo.png") }],
        };

        // The padded server still passes, so it is trimmed. missing.mp4 is left out of "clips=2",
        // and the background layer is reported apart from the one other decor layer.
        var result = StreamPreflight.Evaluate(true, session, true, " rtmps://live-api-s.facebook.com:443/rtmp/ ", "key", "2500");

        Assert.True(result.Ok);
        Assert.Null(result.Error);
        Assert.Equal(["broadcast connected", "clips=2", "avatar on program", "background set", "decor=1", "rtmps destination", "2500 kbps"],
            result.Checks);
    }

    /// <summary>
    /// The last column is how many checks passed before the failure. A session or decor failure
    /// leaves only the connection check, an empty stream key counts as missing, and 20001 kbps is
    /// above the 20000 limit.
    /// </summary>
    [Theory]
    [InlineData(false, "clip", true, "rtmp://a/live", "k", "2500", "Connect Broadcast before Go Live", 0)]
    [InlineData(true, "none", true, "rtmp://a/live", "k", "2500", "Mode A needs at least one script video", 1)]
    [InlineData(true, "empty", true, "rtmp://a/live", "k", "2500", "Mode A needs at least one valid script video (MP4).", 1)]
    [InlineData(true, "lost-decor", true, "rtmp://a/live", "k", "2500", "Decor media not found: gone.png", 1)]
    [InlineData(true, "clip", false, "rtmp://a/live", "k", "2500", "Apply Mode A (or Load scene) so avatar is on program before Go Live", 2)]
    [InlineData(true, "clip", true, "rtmp://a/live", " ", "2500", "RTMP server URL and stream key are required", 3)]
    [InlineData(true, "clip", true, "https://a/live", "k", "2500", "RTMP server must be rtmp:// or rtmps://", 3)]
    [InlineData(true, "clip", true, "rtmp://a/live", "k", "20001", "Bitrate must be between 200 and 20000 kbps", 4)]
    public void Preflight_stops_at_the_first_failing_check(
        bool connected, string session, bool avatar, string server, string key, string kbps, string error, int passed)
    {
        using var dir = new TempFolder();
        // A session with only VideoPath set also serves as a clip source: the "clip" rows get past
        // the session checks with it.
        var modeA = session switch
        {
            "none" => null,
            "empty" => new ModeASession { VideoPath = Path.Combine(dir.Path, "nothing.mp4") },
            "lost-decor" => new ModeASession { VideoPath = dir.File("a.mp4"), DecorLayers = [new DecorLayer { Path = Path.Combine(dir.Path, "gone.png") }] },
            _ => new ModeASession { VideoPath = dir.File("a.mp4") },
        };

        var result = StreamPreflight.Evaluate(connected, modeA, avatar, server, key, kbps);

        Assert.False(result.Ok);
        Assert.Equal(error, result.Error);
        Assert.Equal(passed, result.Checks.Count);
    }
}
