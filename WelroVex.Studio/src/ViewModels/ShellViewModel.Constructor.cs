/*
 * Connects the shell view model to its injected services. It stores each dependency, creates a
 * second disk cache for the catalog and registers comment ingest sources with the hub. It also
 * subscribes handlers to settings, culture, theme, playlist, broadcast and script events. Service
 * callbacks are posted to the WPF dispatcher through Application.Current, so when no application
 * is running they do nothing. A broadcast disconnect stops the preview, health, playlist, script
 * and Facebook and Shopee live activity, and in studio view it schedules an automatic recovery.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application;
using WelroVex.Studio.Application.Comments;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Application.Settings;
using WelroVex.Studio.Application.Tts;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Runtime;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Theming;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Infrastructure.Comments;
using WelroVex.Studio.Infrastructure.Comments.Youtube;
using WelroVex.Studio.Infrastructure.Library;
using WelroVex.Studio.Localization;
using WelroVex.Studio.Services;
using WelroVex.Studio.Diagnostics;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// These services are held for the view model's lifetime; being readonly, they can only be
    /// assigned in the constructor below.
    /// </summary>
    private readonly IUiSettingsService _settings;
    private readonly IStreamDestinationStore _streamDestination;
    private readonly IAiApiKeyStore _aiApiKeys;
    private readonly IAiProviderProbe _aiProbe;
    private readonly ILocalMediaLibraryStore _mediaLibrary;
    private readonly ISceneLayoutStore _sceneLayoutStore;
    private readonly IMediaRuntimeLauncher _runtime;
    private readonly ILocalizer _localizer;
    private readonly IThemePresenter _themePresenter;
    private readonly ModeABroadcastOrchestrator _modeA;
    private readonly TtsBroadcastService _tts;
    private readonly ModeBScriptRunner _scriptRunner;
    private readonly IScriptStore _scriptStore;
    private readonly CommentIngestHub _comments;
    private readonly ISessionKnowledgeStore _knowledgeStore;
    private readonly ManualCommentIngestSource _manualComments;
    private readonly YoutubeLiveChatIngestSource _youtubeComments;
    private readonly IYoutubeLiveChatController _youtubeChat;
    private readonly ILibraryDiskCache _libraryCache;
    private readonly IProductBriefStore _productBriefStore;

    public ShellViewModel(
        IUiSettingsService settings, IStreamDestinationStore streamDestination, IAiApiKeyStore aiApiKeys, IAiProviderProbe aiProbe, ILocalMediaLibraryStore mediaLibrary, ISceneLayoutStore sceneLayoutStore, IMediaRuntimeLauncher runtime, ILocalizer localizer,
        IThemePresenter themePresenter, IBroadcastEngine broadcast,
        ModeABroadcastOrchestrator modeA, ModeAPlaylistRunner playlist,
        TtsBroadcastService tts, ModeBScriptRunner scriptRunner, IScriptStore scriptStore,
        CommentIngestHub comments, ISessionKnowledgeStore knowledgeStore,
        ManualCommentIngestSource manualComments,
        YoutubeLiveChatIngestSource youtubeComments,
        IYoutubeLiveChatController youtubeChat,
        IAuthSessionStore authStore, IWelroVexApiClient apiClient, IRemoteLibraryClient remoteLibrary, ILibraryDiskCache libraryCache, IProductBriefStore productBriefStore)
    {
        _settings = settings;
        _streamDestination = streamDestination;
        _aiApiKeys = aiApiKeys;
        _aiProbe = aiProbe;
        _mediaLibrary = mediaLibrary;
        // Runs when only the five fields above are set; every field assigned below is still null
        // here, so this call cannot rely on them.
        EnsureAiIntegrationProviders();
        _sceneLayoutStore = sceneLayoutStore;
        _runtime = runtime;
        _localizer = localizer;
        _themePresenter = themePresenter;
        _broadcast = broadcast;
        _modeA = modeA;
        _playlist = playlist;
        _tts = tts;
        _scriptRunner = scriptRunner;
        _scriptStore = scriptStore;
        _comments = comments;
        _knowledgeStore = knowledgeStore;
        _manualComments = manualComments;
        _youtubeComments = youtubeComments;
        _youtubeChat = youtubeChat;
        _authStore = authStore;
        _apiClient = apiClient;
        // Runs after _authStore and _apiClient are set but before _remoteLibrary, _libraryCache,
        // _productBriefStore and _catalogCache, which are still null at this point.
        LoadViewModes();

        _remoteLibrary = remoteLibrary;
        _libraryCache = libraryCache;
        _productBriefStore = productBriefStore;
        // A separate cache from the injected library cache, rooted at
        // LocalApplicationData\WelroVex\catalog-cache.
        _catalogCache = new LibraryDiskCache(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelroVex", "catalog-cache"));
        // The manual source is registered unconditionally, so typed comments reach the hub
        // whatever the YouTube rollout flags say.
        _comments.Register(_manualComments);
        // YouTube live chat ingest is gated by YoutubeChatRollout: the light
        // feed handler needs AllowRegisterIngest, registering the source with
        // the hub additionally needs AllowAutoTts.
        if (YoutubeChatRollout.AllowRegisterIngest)
        {
            _youtubeComments.CommentReceived += OnYoutubeCommentLight;
            if (YoutubeChatRollout.AllowAutoTts)
            {
                _comments.Register(_youtubeComments);
            }
        }
        // Hub-level handlers are attached once, after the sources are registered, and see comments
        // from every registered source.
        _comments.RawReceived += OnCommentRawReceived;
        _comments.Planned += OnCommentPlanned;
        // The OAuth link state only drives the UI when the rollout allows
        // OAuth; otherwise YouTube is shown as not linked.
        if (YoutubeChatRollout.AllowOauth)
        {
            _youtubeChat.StateChanged += OnYoutubeChatStateChanged;
            YoutubeChatStatusText = _youtubeChat.StatusText;
            YoutubeLinked = _youtubeChat.IsAuthorized;
        }
        else
        {
            YoutubeChatStatusText =
                YoutubeChatRollout.Describe();
            YoutubeLinked = false;
        }

        // Changes to the displayed comment rows are observed from construction onward.
        CommentRows.CollectionChanged += OnCommentRowsChanged;
        // Settings, culture and theme changes all funnel into RefreshStrings, so any of them
        // rebuilds the displayed text.
        _settings.Changed += RefreshStrings;
        _localizer.CultureChanged += RefreshStrings;
        _themePresenter.ThemeChanged += RefreshStrings;
        _playlist.ClipChanged += (index, path) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // The index is zero-based and the count is clamped to at least 1. For example, index 0
            // with five avatars and path C:\clips\a.mp4 shows "playlist · 1/5 · a.mp4", and an
            // empty library shows "1/1" instead of a zero total.
            PlaylistStatusText = $"playlist · {index + 1}/{Math.Max(1, AvatarLibrary.Count)} · {Path.GetFileName(path)}";
            SetPlayingAvatar(path);
            // While Shopee chat is active, keep the product card on the
            // product that is currently on air.
            if (IsShopeeChatActive)
            {
                // The returned task is discarded, so the product card update runs without blocking
                // this dispatcher callback.
                _ = ShowShopeeItemForProductAsync(OnAirProductId);
            }
        });
        InitClipHost();
        _broadcast.ConnectionChanged += connected => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // The child can exit between this posting and the dispatcher run, so
            // drop a stale connect/disconnect instead of briefly lying about it.
            if (connected != _broadcast.IsConnected) return;
            // Everything that depends on the live connection is stopped and cleared here.
            // Resetting _decorTextHostPresent means the decor text host counts as absent until it
            // is set again.
            if (!connected)
            {
                StopPreviewLoop();
                StopStreamHealthLoop();
                _playlist.Stop();
                _scriptRunner.Stop();
                IsStreaming = false;
                StopFacebookLiveAsync();
                StopShopeeLiveAsync();
                ClearLiveTelemetry();
                PlaylistStatusText = "";
                IsPreviewLive = false;
                PreviewFrame = null;
                _decorTextHostPresent = false;
                // Only the studio view keeps the preview in a loading state, clears the last error
                // and schedules an automatic reconnect; other views simply stop showing loading.
                if (ShowStudio)
                {
                    IsPreviewLoading = true;
                    LastError = "";
                    ScheduleBroadcastAutoRecover();
                }
                else
                {
                    IsPreviewLoading = false;
                }
            }
            // Runs for both connect and disconnect, so status text follows the new connection
            // state.
            RefreshStrings();
            // This is checked after RefreshStrings, so if both write the placeholder, the
            // restoring message is the value that remains. It is shown only while the connection
            // is still down in studio view.
            if (!connected && ShowStudio && !_broadcast.IsConnected)
            {
                PreviewPlaceholder = _localizer["Shell_PreviewRestoring"];
            }
        });
        _scriptRunner.PartChanged += (index, title) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // The index is zero-based: part index 2 titled Intro shows "script · 3 · Intro".
            ScriptStatusText = $"script · {index + 1} · {title}";
        });
        // The initial refresh fills all localized and themed text at construction instead of
        // waiting for the first change event.
        RefreshStrings();
    }
}
