namespace WelroVex.Studio.Domain.Comments.Youtube;

/// <summary>
/// YouTube の broadcast の minimal info。consent 直後に active(=live) broadcast を引き、
/// liveChatId の初期選択に使うための最小 primitive。
///
/// `LifeCycleStatus` は YouTube 公称値:
///   live / testing / ready / created / complete / revoked。
/// `BoundStreamId` は broadcast に紐付く liveStream id (未取得時は null)。
/// </summary>
public sealed record YoutubeLiveBroadcastInfo(
    string BroadcastId,
    string Title,
    string LiveChatId,
    string LifeCycleStatus,
    string? BoundStreamId = null);

/// <summary>
/// YouTube Data API v3 を local 側で叩いて live broadcast / chat resource を解決するための abstraction。
/// consent 済 access token を使って broadcast / channel 関連の info を取る。
/// </summary>
public interface IYoutubeBroadcastResolver
{
    /// <summary>
    /// 指定した video id から、紐付いている liveChatId を解決する。
    /// 該当 video が live broadcast でない / chat が無効な broadcast 場合は null。
    /// </summary>
    Task<string?> ResolveLiveChatIdByVideoAsync(string videoId, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// consent 済 access token で叩ける active(=live) な broadcast を 1 件拾う。
    /// 見つからない / API errors / network 失敗は null。
    /// </summary>
    Task<YoutubeLiveBroadcastInfo?> ResolveActiveBroadcastAsync(string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// 視聴者数 (concurrentViewers) と高評価数 (likeCount) を取る。
    /// 取得できない時は null。既定実装は常に null。
    /// </summary>
    Task<YoutubeLiveStats?> GetLiveStatsAsync(string videoId, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult<YoutubeLiveStats?>(null);

    /// <summary>
    /// YouTube チャネルの現在の ingest 受信状態を確認する。
    /// 他の配信が actively-streaming 中か (AnyStreamActive) を判定するための用途。
    /// API 失敗 / 認証エラー / 通信失敗時は null。既定実装は常に null。
    /// </summary>
    Task<YoutubeChannelIngest?> CheckChannelIngestAsync(string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult<YoutubeChannelIngest?>(null);
}

/// <summary>
/// 現在の broadcast の視聴者数と高評価数。どちらも取れない時は各々 null。
/// </summary>
public sealed record YoutubeLiveStats(int? ConcurrentViewers, long? Likes);

/// <summary>
/// YouTube チャネルの現在の ingest 受信状態。
/// 「チャネル全体の ingest が現在動いているか」を AnyStreamActive で表す。
/// </summary>
public sealed record YoutubeChannelIngest(string ChannelTitle, bool AnyStreamActive);

/// <summary>
/// Drives attaching to live chat and posting to it. GetLiveStatsAsync is the only member with a
/// default body, so an implementation that leaves it out always yields null stats.
/// </summary>
public interface IYoutubeLiveChatController
{
    /// <summary>
    /// State and StatusText have only getters here, so callers can read them but not set them
    /// through this interface.
    /// </summary>
    YoutubeChatAttachState State { get; }
    string StatusText { get; }
    bool IsAuthorized { get; }
    /// <summary>
    /// True while an attach loop runs that a new StartAttachAsync would leave alone: it is waiting
    /// for a broadcast, or its chat poll is still reading.
    /// </summary>
    bool IsAttachActive { get; }
    /// <summary>
    /// The event type is nullable. It is null while nothing is subscribed, so raising it needs a
    /// null check.
    /// </summary>
    event Action? StateChanged;
    Task<bool> EnsureAuthorizedAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync();
    /// <summary>
    /// knownVideoId may be left out, and its default is null rather than an empty string.
    /// </summary>
    Task StartAttachAsync(string? knownVideoId = null, CancellationToken cancellationToken = default);
    Task StopAttachAsync();
    Task SendTextAsync(string message, CancellationToken cancellationToken = default);

    /// <summary>
    /// 視聴者数と高評価数。consent 済みの local 認証情報で取得する。
    /// 取得できない/未配信時は null。既定実装は常に null。
    /// </summary>
    Task<YoutubeLiveStats?> GetLiveStatsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<YoutubeLiveStats?>(null);
}
