/*
 * Gates the YouTube live chat features by a cumulative stage: each Allow flag is true from its
 * stage upward, so stage 3 enables OAuth, ingest, polling and auto-TTS. The stage is parsed once
 * when the type initializes, so later changes to the environment variable have no effect.
 */
namespace WelroVex.Studio.Domain.Comments.Youtube;

/// <summary>
/// Rollout stages for live chat, read from env WELROVEX_YT_CHAT_STAGE (0–3).
/// </summary>
public static class YoutubeChatRollout
{
    public const int StageOff = 0;
    public const int StageOauthOnly = 1;
    public const int StageFeedOnly = 2;
    public const int StageFeedAndTts = 3;

    private static readonly int Stage = ParseStage();

    public static int CurrentStage => Stage;

    public static bool AllowOauth => Stage >= StageOauthOnly;

    public static bool AllowRegisterIngest => Stage >= StageFeedOnly;

    public static bool AllowAttachPoll => Stage >= StageFeedOnly;

    public static bool AllowAutoTts => Stage >= StageFeedAndTts;

    public static string Describe() => Stage switch
    {
        StageOff => "YT chat stage 0 · OFF (avatar baseline)",
        StageOauthOnly => "YT chat stage 1 · OAuth only",
        StageFeedOnly => "YT chat stage 2 · feed only (no TTS)",
        StageFeedAndTts => "YT chat stage 3 · feed + auto-TTS",
        _ => $"YT chat stage {Stage}"
    };

    /// <summary>
    /// Blank or non-numeric values give stage 2, and numbers are clamped, so 7 becomes 3 and -1
    /// becomes 0.
    /// </summary>
    private static int ParseStage()
    {
        var raw = Environment.GetEnvironmentVariable("WELROVEX_YT_CHAT_STAGE");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return StageFeedOnly;
        }

        return int.TryParse(raw.Trim(), out var parsed)
            ? Math.Clamp(parsed, StageOff, StageFeedAndTts)
            : StageFeedOnly;
    }
}
