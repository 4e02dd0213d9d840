/*
 * Tests stream setting checks. StreamServiceProfile holds per-platform limits and evaluates a
 * resolution, frame rate and bitrate into issue strings and suggested values. TikTokStreamKey
 * reads the expire query value of a stream key and recognises ingest hosts.
 * RtmpDestination.Normalize splits a pasted destination into server and key.
 */
using WelroVex.Studio.Domain.Settings;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class StreamSettingsTests
{
    [Fact]
    public void An_oversized_setup_is_clamped_to_the_platform_limits()
    {
        // TikTok caps are 6000 kbps, 30 fps and 1080x1920. The issues list bitrate, then fps, then
        // resolution.
        var tiktok = StreamServiceProfile.For(StreamPlatform.TikTok).Evaluate(2560, 1440, 60, 8000);
        var youtube = StreamServiceProfile.For(StreamPlatform.Youtube).Evaluate(1440, 2560, 30, 4000);

        Assert.False(tiktok.IsCompatible);
        Assert.Equal(["bitrate 8000 > 6000 kbps", "fps 60 > 30", "resolution 2560x1440 exceeds 1080x1920"], tiktok.Issues);
        // The 2560x1440 frame is scaled to width 1080 keeping its aspect: 1440 × 1080 / 2560 =
        // 607.5, reported as 608.
        Assert.Equal((1080, 608, 30, 6000), (tiktok.SuggestedWidth, tiktok.SuggestedHeight, tiktok.SuggestedFps, tiktok.SuggestedBitrateKbps));
        // The portrait 1440x2560 scales to 1080 wide and 2560 × 1080 / 1440 = 1920 high. Its 30
        // fps and 4000 kbps are kept.
        Assert.Equal((1080, 1920, 30, 4000), (youtube.SuggestedWidth, youtube.SuggestedHeight, youtube.SuggestedFps, youtube.SuggestedBitrateKbps));
    }

    [Fact]
    public void A_fitting_setup_passes_in_either_orientation_and_unknown_platforms_use_youtube()
    {
        // The portrait 1080x1920 at 60 fps and 51000 kbps fits the YouTube profile with no issues.
        var portrait = StreamServiceProfile.For(StreamPlatform.Youtube).Evaluate(1080, 1920, 60, 51_000);

        Assert.True(portrait.IsCompatible);
        Assert.Empty(portrait.Issues);
        // An undefined enum value gets the YouTube profile. ByDisplayName matches "shopee live"
        // regardless of case.
        Assert.Equal(StreamPlatform.Youtube, StreamServiceProfile.For((StreamPlatform)42).Platform);
        Assert.Equal(StreamPlatform.Shopee, StreamServiceProfile.ByDisplayName("shopee live")!.Platform);
        Assert.Equal("Maximum Video Bitrate: 4500 kbps\nMaximum Audio Bitrate: 128 kbps\nMaximum Resolution: 1080x1920\nMaximum FPS: 30",
            StreamServiceProfile.For(StreamPlatform.Shopee).FormatLimitsSummary());
    }

    /// <summary>
    /// Only the expire query value counts, matched regardless of case. A short value or one with
    /// trailing characters gives null.
    /// </summary>
    [Theory]
    [InlineData("rtmp://push.tiktokcdn.com/game/stream-1?a=b&EXPIRE=1735689600&c=d", 1735689600L)]
    [InlineData("stream-123", null)]
    [InlineData("stream-123?expire=12345", null)]
    [InlineData("stream-123?expire=1735689600x", null)]
    [InlineData("stream-123?expire=999999999999", null)] // past the last representable second
    public void TikTok_keys_carry_their_expiry(string key, long? unixSeconds)
    {
        Assert.Equal(unixSeconds is { } s ? DateTimeOffset.FromUnixTimeSeconds(s) : null, TikTokStreamKey.ExpiresAt(key));
    }

    [Fact]
    public void A_key_expires_at_its_second_and_tiktok_ingest_is_told_by_host()
    {
        var at = DateTimeOffset.FromUnixTimeSeconds(1735689600);

        // A key counts as expired from its expiry second onward. A key without expire never counts
        // as expired, even at DateTimeOffset.MaxValue.
        Assert.False(TikTokStreamKey.IsExpired("k?expire=1735689600", at.AddSeconds(-1)));
        Assert.True(TikTokStreamKey.IsExpired("k?expire=1735689600", at));
        Assert.False(TikTokStreamKey.IsExpired("k", DateTimeOffset.MaxValue));
        // Detection looks at the URL host regardless of case. "tiktok" in a query string or a bare
        // word does not count.
        Assert.True(TikTokStreamKey.IsTikTokIngest("rtmp://push-rtmp-l11-va01.TikTokCdn.com/game/"));
        Assert.False(TikTokStreamKey.IsTikTokIngest("rtmp://a.rtmp.youtube.com/live2?tiktok"));
        Assert.False(TikTokStreamKey.IsTikTokIngest("tiktok"));
    }

    /// <summary>
    /// A full URL pasted as the key with an empty server is split after the last slash. A trimmed
    /// URL in the server field is split the same way, while the YouTube URLs stay whole with an
    /// empty key. A separately pasted key loses non-breaking spaces and line breaks.
    /// </summary>
    [Theory]
    [InlineData("", "rtmp://push.tiktokcdn.com/game/stream-1?expire=9", "rtmp://push.tiktokcdn.com/game/", "stream-1?expire=9")]
    [InlineData(" rtmps://live.example.com/app/stream-77 ", "", "rtmps://live.example.com/app/", "stream-77")]
    [InlineData("rtmp://a.rtmp.youtube.com/live2/abcd", "", "rtmp://a.rtmp.youtube.com/live2/abcd", "")]
    [InlineData("rtmp://a.rtmp.youtube.com/live2?x=1", "", "rtmp://a.rtmp.youtube.com/live2?x=1", "")]
    [InlineData("rtmp://a.rtmp.youtube.com/live2", "ab\u00A0cd\r\n", "rtmp://a.rtmp.youtube.com/live2", "abcd")]
    public void Pasted_destinations_are_split_into_server_and_key(string server, string key, string expectedServer, string expectedKey)
    {
        Assert.Equal((expectedServer, expectedKey), RtmpDestination.Normalize(server, key));
    }
}
