/*
 * Runs the Settings pages of the shell view model. It turns the Settings controls into a saved
 * StudioPrefs record and applies changes to local TTS, the mic source and the render mode. It also
 * drives the YouTube, Facebook, Shopee and TikTok integration commands, the local cache storage
 * page and the update check. The shared state is _studioPrefs: it is loaded once when the object
 * is built, replaced wholesale by SaveStudioPrefsFromUi, OnSelectedMicDeviceChanged and
 * ResetSettingsAsync, and read back through DefaultAiVoiceCode and MicDeviceId. Platform commands
 * get a token and workspace from TryFacebookAuth, call the backend through _apiClient, then reload
 * their lists and set a status text. Several commands guard against re-entry with a busy flag that
 * is cleared in finally.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Media;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Tts;
using WelroVex.Studio.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using WelroVex.Studio.Infrastructure;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>The saved studio preferences (voice, mic, render mode, TTS engine), loaded at start.</summary>
    private StudioPrefs _studioPrefs = LoadStudioPrefs();

    /// <summary>
    /// Rebuilds the prefs from the current controls, saves them, and then applies only what
    /// changed. A new engine or URL reloads the voice list. A new mic re-adds the mic input, but
    /// only while the broadcast is connected. A new render mode only sets a flag, by comparing it
    /// with the mode captured at startup.
    /// </summary>
    private void SaveStudioPrefsFromUi()
    {
        // old keeps the values from before this save, so every comparison below sees the previous
        // state.
        var old = _studioPrefs;
        // When a control has no selection, the voice keeps its old value, the mic falls back to
        // "default", and the render mode falls back to the same code used by the
        // first entry of RenderModeOptions.
        _studioPrefs = new StudioPrefs(
                SettingsAiVoice?.Code ?? old.DefaultAiVoice,
                SelectedMicDevice?.Id ?? "default",
                SelectedRenderMode?.Code ?? StudioPrefs.RenderAuto,
                IgnoreStreamServiceRecommendations,
                SettingsTtsLocal ? "local" : "cloud",
                SettingsLocalTtsUrl,
                SettingsLocalTtsFallbackCloud ? "cloud" : "skip")
            .Normalized();
        _studioPrefs.Save();
        // Only an engine or URL change clears and refills HostVoiceOptions. Otherwise LocalTts
        // still receives the new prefs, such as the fallback choice, and the voice list is left
        // alone.
        if (old.TtsEngine != _studioPrefs.TtsEngine || old.LocalTtsUrl != _studioPrefs.LocalTtsUrl)
            ApplyTtsEngine(_studioPrefs);
        else
            LocalTts.Apply(_studioPrefs);
        // The re-add is fire-and-forget. ApplyMicDeviceAsync catches its own errors and reports
        // them through LastError.
        if (old.MicDeviceId != _studioPrefs.MicDeviceId && _broadcast.IsConnected)
            _ = ApplyMicDeviceAsync();
        // Choosing the startup mode again clears the flag, because this compares with
        // StartupRenderMode rather than with the previous saved value.
        RenderModeNeedsRestart = _studioPrefs.RenderMode != StartupRenderMode;
    }

    public bool CanPreviewVoice => !IsVoicePreviewBusy;

    /// <summary>
    /// An empty or whitespace saved voice falls back to DefaultHostVoice. ResetSettingsAsync saves
    /// exactly that kind of empty voice.
    /// </summary>
    internal string DefaultAiVoiceCode
        => string.IsNullOrWhiteSpace(_studioPrefs.DefaultAiVoice) ? DefaultHostVoice : _studioPrefs.DefaultAiVoice;

    /// <summary>
    /// Audio is cached per voice and text. A repeat preview plays the cached file and spends
    /// nothing. Only a fresh synthesis can report credits and trigger a credit refresh.
    /// </summary>
    [RelayCommand]
    private async Task PreviewSettingsVoiceAsync()
    {
        var text = (VoicePreviewText ?? "").Trim();
        // Empty text, or a preview that is already running, does nothing. CanPreviewVoice reads
        // the same busy flag.
        if (text.Length == 0 || IsVoicePreviewBusy) return;
        var voice = SettingsAiVoice?.Code ?? DefaultAiVoiceCode;
        var auth = _authStore.Load();
        // Needs a token, a workspace id that parses as a Guid, and a backend URL. If any piece is
        // missing, the not-signed-in status is shown before the busy flag is ever set.
        if (string.IsNullOrWhiteSpace(auth.AccessToken) || !Guid.TryParse(auth.WorkspaceId, out var workspaceId)
            || string.IsNullOrWhiteSpace(BackendUrl))
        { VoicePreviewStatus = S("Set_NotSignedIn"); return; }
        IsVoicePreviewBusy = true;
        VoicePreviewStatus = S("Set_VoiceMaking");
        try
        {
            // VoiceCachePath maps the voice and text to a file. IsCachedWav decides whether that
            // file can be reused as it is.
            var path = VoiceCachePath(voice, text);
            var spent = 0;
            if (!IsCachedWav(path))
            {
                var speech = await _apiClient.AiSynthesizeSpeechAsync(BackendUrl, auth.AccessToken, workspaceId, text, voice, 1.0);
                // The WAV is written to disk first, because the player below opens it by absolute
                // path.
                await File.WriteAllBytesAsync(path, speech.Wav);
                spent = speech.CreditsCharged;
                // The credit refresh is not awaited, so playback starts without waiting for it.
                if (spent > 0) _ = RefreshCreditsAsync();
            }
            // One player is created lazily and reused. Stop before Open cuts off any preview that
            // is still playing.
            _voicePreviewPlayer ??= new MediaPlayer();
            _voicePreviewPlayer.Stop();
            _voicePreviewPlayer.Open(new Uri(path, UriKind.Absolute));
            _voicePreviewPlayer.Play();
            // For example, a fresh synthesis that charges 3 credits uses the credits message with
            // 3. A cache hit leaves spent at 0 and uses the plain message.
            VoicePreviewStatus = spent > 0
                ? string.Format(S("Set_VoicePlayingCredits"), SettingsAiVoice?.Name ?? voice, spent)
                : string.Format(S("Set_VoicePlaying"), SettingsAiVoice?.Name ?? voice);
        }
        catch (Exception ex) { VoicePreviewStatus = AiLiveRoomViewModel.Describe(ex); }
        finally { IsVoicePreviewBusy = false; }
    }

    /// <summary>
    /// HostVoiceOptions is emptied before EnsureHostVoiceOptionsAsync so the list can be filled
    /// again for the new engine. The refill is not awaited.
    /// </summary>
    private void ApplyTtsEngine(StudioPrefs prefs)
    {
        LocalTts.Apply(prefs);
        HostVoiceOptions.Clear(); _ = EnsureHostVoiceOptionsAsync();
    }

    [RelayCommand]
    private async Task CheckLocalTtsAsync()
    {
        if (IsLocalTtsChecking) return;
        IsLocalTtsChecking = true;
        LocalTtsStatus = "Đang kiểm tra…";
        try
        {
            var saved = _studioPrefs;
            // The saved prefs are captured first, so the field's URL is applied only for the
            // duration of the health call.
            LocalTts.Apply(saved with { LocalTtsUrl = SettingsLocalTtsUrl });   // test the URL currently in the field
            var health = await LocalTts.CheckHealthAsync();
            LocalTts.Apply(saved);                                              // …without committing it
            // When ready, shows the normalized field URL, plus the queue count if Queue is above
            // zero. When not ready, shows the reported error, or a default waiting message if
            // Error is null.
            LocalTtsStatus = health.Ready
                ? $"Sẵn sàng · {LocalTts.NormalizeUrl(SettingsLocalTtsUrl)}" + (health.Queue > 0 ? $" · đang chờ {health.Queue} câu" : "")
                : $"Chưa sẵn sàng: {health.Error ?? "đang nạp model, thử lại sau 1–3 phút"}";
        }
        finally { IsLocalTtsChecking = false; }
    }

    public ObservableCollection<AudioCaptureDevice> MicDevices { get; } = new();

    internal string MicDeviceId => _studioPrefs.MicDeviceId;

    /// <summary>
    /// Rebuilds the list with the "default" entry first, then the system devices. A remembered id
    /// that no longer appears is added back as a placeholder, so the selection does not quietly
    /// move to another mic.
    /// </summary>
    [RelayCommand]
    private void RefreshMicDevices()
    {
        // The current selection wins over the saved id, so a choice not yet applied in Settings
        // survives a refresh.
        var keep = SelectedMicDevice?.Id ?? _studioPrefs.MicDeviceId;
        MicDevices.Clear();
        MicDevices.Add(new AudioCaptureDevice("default", S("Set_MicDefault")));
        foreach (var d in AudioCaptureDevices.List()) MicDevices.Add(d);
        if (keep != "default" && MicDevices.All(d => d.Id != keep))
            MicDevices.Add(new AudioCaptureDevice(keep, S("Set_MicMissing")));   // the saved mic is unplugged
        // Index 0 is the "default" entry, which always exists after the Add above. Setting the
        // selection runs OnSelectedMicDeviceChanged, which saves only if the id differs from the
        // saved one and Settings is closed.
        SelectedMicDevice = MicDevices.FirstOrDefault(d => d.Id == keep) ?? MicDevices[0];
    }

    private async Task ApplyMicDeviceAsync()
    {
        try
        {
            // Re-adds the mic source with the chosen device.
            await _broadcast.AddAudioInputAsync(new AddAudioInputRequest("mic", MicDeviceId));
            // Only a channel whose SourceId is "mic" gets its gain pushed again. Without one, the
            // re-add is the whole effect.
            var ch = AudioChannels.FirstOrDefault(c => c.SourceId == "mic");
            if (ch != null) PushAudioChannelAsync(ch); // replay the saved gain so the new device keeps the operator's level
        }
        catch (Exception ex) { LastError = S("Set_MicApplyFailed") + " " + ex.Message; }
    }

    /// <summary>
    /// The studio's mic combo shares SelectedMicDevice with Settings. Outside the Settings window a
    /// new choice is saved and applied at once, the way Settings → Apply does (SaveStudioPrefsFromUi);
    /// inside it the choice waits for Apply.
    /// </summary>
    partial void OnSelectedMicDeviceChanged(AudioCaptureDevice? value)
    {
        // Returns early in three cases: inside Settings, where Apply handles the change; on a
        // cleared selection; and when the id equals the saved one. The last case also stops
        // RefreshMicDevices from re-saving an unchanged selection.
        if (IsSettingsWindowOpen || value is null || value.Id == _studioPrefs.MicDeviceId) return;
        // Only the mic field changes. Every other pref keeps its saved value.
        _studioPrefs = (_studioPrefs with { MicDeviceId = value.Id }).Normalized();
        _studioPrefs.Save();
        if (_broadcast.IsConnected)
            _ = ApplyMicDeviceAsync();
    }

    /// <summary>
    /// A new array is built on every read, so the labels are looked up through S each time.
    /// </summary>
    public IReadOnlyList<SettingsOption> RenderModeOptions => new[]
    {
        new SettingsOption(StudioPrefs.RenderAuto, S("Set_RenderAuto")),
        new SettingsOption("software", S("Set_RenderSoftware")),
        new SettingsOption("hardware", S("Set_RenderHardware")),
    };

    /// <summary>
    /// Reports the process-wide WPF render mode, not the saved preference. Anything other than
    /// SoftwareOnly is shown as hardware.
    /// </summary>
    public string RenderModeCurrentText => string.Format(S("Set_RenderCurrent"),
        RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly
            ? S("Set_RenderSoftware")
            : S("Set_RenderHardware"));

    public ObservableCollection<ApiShopeeShop> ShopeeShops { get; } = new();
    /// <summary>
    /// This is computed from the collection, so LoadShopeeShopsAsync raises its change notification
    /// by hand.
    /// </summary>
    public bool HasShopeeShops => ShopeeShops.Count > 0;

    public bool YoutubeOAuthAvailable => YoutubeChatRollout.AllowOauth;

    /// <summary>
    /// The YouTube and TikTok statuses are local reads. The Facebook pages and then the Shopee
    /// shops are loaded from the backend one after the other.
    /// </summary>
    public async Task LoadPlatformSettingsAsync()
    {
        RefreshYoutubeSettingsStatus();
        RefreshTikTokKeyStatus();
        await LoadFacebookPagesAsync();
        await LoadShopeeShopsAsync();
    }

    private void RefreshYoutubeSettingsStatus()
    {
        YoutubeLinked = _youtubeChat.IsAuthorized;
        // The rollout flag takes priority. Linked or not linked shows only when OAuth is allowed.
        YoutubeSettingsStatus = !YoutubeOAuthAvailable
            ? S("Set_YoutubeOff")
            : YoutubeLinked
                ? S("Set_YoutubeLinked")
                : S("Set_YoutubeNotLinked");
    }

    [RelayCommand]
    private async Task LinkYoutubeAsync()
    {
        // With OAuth off, it only refreshes the status so the off message is shown.
        if (!YoutubeOAuthAvailable) { RefreshYoutubeSettingsStatus(); return; }
        YoutubeSettingsStatus = S("Set_YoutubeLinking");
        // A failed authorization only sets LastError. Either way, the status is then rebuilt from
        // the client's IsAuthorized.
        try { await _youtubeChat.EnsureAuthorizedAsync(); }
        catch (Exception ex) { LastError = ex.Message; }
        RefreshYoutubeSettingsStatus();
    }

    [RelayCommand]
    private async Task UnlinkYoutubeAsync()
    {
        // Any answer other than the primary button cancels. The unlinking itself is done by the
        // DisconnectYoutube command.
        var r = await RequestConfirmAsync(S("Set_YoutubeUnlinkTitle"), S("Set_YoutubeUnlinkBody"), S("Set_Disconnect"), S("Shell_No"));
        if (r != StudioConfirmResult.Primary) return;
        await DisconnectYoutubeCommand.ExecuteAsync(null);
        RefreshYoutubeSettingsStatus();
    }

    [RelayCommand]
    private async Task DisconnectFacebookPageAsync(ApiFacebookPage? page)
    {
        // TryFacebookAuth supplies the token and workspace for the platform calls in this class,
        // the Shopee ones included.
        if (page == null || !TryFacebookAuth(out var token, out var ws)) return;
        var r = await RequestConfirmAsync(S("Set_FacebookUnlinkTitle"), string.Format(S("Set_FacebookUnlinkBody"), page.PageName), S("Set_Disconnect"), S("Shell_No"));
        if (r != StudioConfirmResult.Primary) return;
        try
        {
            await _apiClient.FacebookDisconnectPageAsync(BackendUrl, token, ws, page.Id);
            // The page list is reloaded from the backend rather than edited locally.
            await LoadFacebookPagesAsync();
            FacebookStatusText = string.Format(S("Set_FacebookUnlinked"), page.PageName);
        }
        catch (Exception ex)
        {
            FacebookStatusText = FacebookErrorText(ex.Message);
        }
    }

    private async Task LoadShopeeShopsAsync()
    {
        // Does nothing when sign-in data is missing. On success the collection is refilled in
        // place, so bindings keep the same instance. The status becomes the off message, the
        // no-shops message, or empty.
        if (!TryFacebookAuth(out var token, out var ws)) return;
        try
        {
            var result = await _apiClient.ShopeeListShopsAsync(BackendUrl, token, ws);
            ShopeeConfigured = result.Configured;
            ShopeeShops.Clear();
            foreach (var s in result.Shops) ShopeeShops.Add(s);
            ShopeeStatusText = !result.Configured ? S("Set_ShopeeOff")
                : ShopeeShops.Count == 0 ? S("Set_ShopeeNone") : "";
        }
        catch (Exception ex)
        {
            ShopeeStatusText = S("Set_ShopeeLoadFailed") + " " + ex.Message;
        }
        // Raised after both success and failure, since HasShopeeShops is computed from the
        // collection.
        OnPropertyChanged(nameof(HasShopeeShops));
    }

    [RelayCommand]
    private Task RefreshShopeeShopsAsync() => LoadShopeeShopsAsync();

    [RelayCommand]
    private async Task ConnectShopeeAsync()
    {
        // Opens the backend-provided authorization URL in the default browser, then polls the shop
        // list until it changes or three minutes pass.
        if (IsShopeeBusy || !TryFacebookAuth(out var token, out var ws)) return;
        IsShopeeBusy = true;
        try
        {
            var url = await _apiClient.ShopeeConnectAsync(BackendUrl, token, ws);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            ShopeeStatusText = S("Set_ShopeeWaiting");
            // Each shop becomes one key: its id followed by its status. A new shop, or a change in
            // an existing shop's status, counts as a finished connection. For example, a snapshot
            // holding only shop 12 with status A differs from a poll that also returns shop 15, so
            // polling stops.
            var before = ShopeeShops.Select(s => s.Id.ToString() + s.Status).ToHashSet();
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            while (!cts.IsCancellationRequested)
            {
                // The delay and the list call both use the three-minute token. The timeout can
                // therefore fire mid-wait or mid-request, and either way it lands in the
                // OperationCanceledException handler.
                await Task.Delay(3000, cts.Token);
                var latest = await _apiClient.ShopeeListShopsAsync(BackendUrl, token, ws, cts.Token);
                // An empty poll result never counts as success, even if shops existed before.
                if (latest.Shops.Count > 0
                    && !latest.Shops.Select(s => s.Id.ToString() + s.Status).ToHashSet().SetEquals(before))
                {
                    // Reloading through LoadShopeeShopsAsync updates the collection,
                    // ShopeeConfigured and HasShopeeShops together, before the count is shown.
                    await LoadShopeeShopsAsync();
                    ShopeeStatusText = string.Format(S("Set_ShopeeConnected"), ShopeeShops.Count);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            ShopeeStatusText = S("Set_ShopeeTimeout");
        }
        catch (Exception ex)
        {
            ShopeeStatusText = ex.Message;
        }
        finally
        {
            IsShopeeBusy = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectShopeeShopAsync(ApiShopeeShop? shop)
    {
        if (shop == null || !TryFacebookAuth(out var token, out var ws)) return;
        // Falls back to ShopId for the confirmation text when the shop has no name.
        var name = shop.ShopName ?? shop.ShopId.ToString();
        var r = await RequestConfirmAsync(S("Set_ShopeeUnlinkTitle"), string.Format(S("Set_ShopeeUnlinkBody"), name), S("Set_Disconnect"), S("Shell_No"));
        if (r != StudioConfirmResult.Primary) return;
        try
        {
            await _apiClient.ShopeeDisconnectShopAsync(BackendUrl, token, ws, shop.Id);
            // After a successful disconnect, the list is reloaded from the backend instead of the
            // shop being removed locally.
            await LoadShopeeShopsAsync();
        }
        catch (Exception ex)
        {
            ShopeeStatusText = ex.Message;
        }
    }

    private void RefreshTikTokKeyStatus()
    {
        var dest = _streamDestination.Load(StreamPlatform.TikTok);
        HasTikTokKey = !string.IsNullOrWhiteSpace(dest.StreamKey);
        if (!HasTikTokKey)
        {
            TikTokKeyStatusText = S("Set_TikTokNoKey");
            return;
        }
        // If an expiry can be read from the key, the status shows expired or valid with the local
        // time in dd/MM HH:mm. An expiry at or before now counts as expired. A key with no
        // readable expiry shows the plain saved message.
        var expires = TikTokStreamKey.ExpiresAt(dest.StreamKey);
        TikTokKeyStatusText = expires is { } e && e <= DateTimeOffset.Now
            ? string.Format(S("Set_TikTokExpired"), e.ToLocalTime().ToString("dd/MM HH:mm"))
            : expires is { } v
                ? string.Format(S("Set_TikTokValid"), v.ToLocalTime().ToString("dd/MM HH:mm"))
                : S("Set_TikTokSaved");
    }

    [RelayCommand]
    private async Task ClearTikTokKeyAsync()
    {
        var r = await RequestConfirmAsync(S("Set_TikTokClearTitle"), S("Set_TikTokClearBody"), S("Set_Delete"), S("Shell_No"));
        if (r != StudioConfirmResult.Primary) return;
        var dest = _streamDestination.Load(StreamPlatform.TikTok);
        // Only the key is blanked. The server URL and bitrate are saved back unchanged.
        _streamDestination.Save(StreamPlatform.TikTok, new StreamDestinationSettings(dest.ServerUrl, "", dest.BitrateKbps));
        // When TikTok is the platform currently being edited, its fields are reloaded so they no
        // longer show the deleted key.
        if (_activeStreamPlatform == StreamPlatform.TikTok)
            LoadStreamDestinationForPlatform(StreamPlatform.TikTok);
        // RtmpTikTok also holds a key, so it is blanked as well.
        RtmpTikTok.StreamKey = "";
        RefreshTikTokKeyStatus();
    }

    // Local files the app itself writes, grouped here so they can be viewed & cleared.
    private static string LocalDir(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", name);

    /// <summary>Refresh the sizes shown on the Settings ▸ Storage page.</summary>
    public void RefreshCacheSizes()
    {
        // Each call walks both folders in full, so the time it takes grows with the number of
        // files.
        VoiceCacheSizeText = FormatCacheBytes(DirSize(LocalDir("voice-cache")));
        MediaCacheSizeText = FormatCacheBytes(DirSize(LocalDir("catalog-cache")));
    }

    private static long DirSize(string dir)
    {
        try
        {
            // A missing folder counts as 0. Any error during enumeration also returns 0, not a
            // partial sum.
            return Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Thresholds are powers of 1024. For example, 1,572,864 bytes shows as 1.5 MB. 1,500 bytes
    /// shows as 1 KB, because the KB format has no decimals. Anything under 1024 is shown as raw
    /// bytes.
    /// </summary>
    private static string FormatCacheBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024 * 1024):0.0} GB",
        >= 1024L * 1024 => $"{bytes / (1024d * 1024):0.0} MB",
        >= 1024L => $"{bytes / 1024d:0} KB",
        _ => $"{bytes} B",
    };

    [RelayCommand]
    private async Task ClearVoiceCacheAsync()
    {
        var r = await RequestConfirmAsync(S("Set_CacheVoiceTitle"), S("Set_CacheVoiceBody"), S("Set_Delete"), S("Shell_No"),
            false);
        if (r != StudioConfirmResult.Primary) return;
        // Once the voice cache is gone, later previews must synthesize again and may spend
        // credits.
        DeleteFilesIn(LocalDir("voice-cache"));
        RefreshCacheSizes();
    }

    [RelayCommand]
    private async Task ClearMediaCacheAsync()
    {
        // While the studio is shown or a stream is running, only an informational dialog appears,
        // with an empty secondary label, and nothing is deleted.
        if (ShowStudio || IsStreaming)
        {
            await RequestConfirmAsync(S("Set_CacheMediaTitle"), S("Set_CacheMediaInSession"), S("Set_Ok"), "",
                false);
            return;
        }
        var r = await RequestConfirmAsync(S("Set_CacheMediaTitle"), S("Set_CacheMediaBody"), S("Set_Delete"), S("Shell_No"),
            false);
        if (r != StudioConfirmResult.Primary) return;
        DeleteFilesIn(LocalDir("catalog-cache"));
        RefreshCacheSizes();
    }

    private static void DeleteFilesIn(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // Deletes files only; folders stay. Each file is tried on its own, so one failure does not
        // stop the rest.
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            try { f.Delete(); } catch { /* in use / locked — skip */ }
        }
    }

    public bool CanCheckUpdate => !IsCheckingUpdate;
    public bool CanConnectFacebook => !IsFacebookBusy && FacebookConfigured;
    public bool HasUpdateDownload => !string.IsNullOrWhiteSpace(UpdateDownloadUrl); 

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        if (IsCheckingUpdate) return;
        IsCheckingUpdate = true;
        // Cleared first, so HasUpdateDownload stays false during the check and after a failed or
        // up-to-date result.
        UpdateDownloadUrl = null;
        UpdateStatusText = S("Set_UpdateChecking");
        try
        {
            // A short-lived client with a 15 second timeout. The web JSON defaults give camelCase,
            // case-insensitive property matching.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var release = await http.GetFromJsonAsync<LatestRelease>(
                LatestReleaseUrl,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));

            var remote = ParseVersion(release?.Version);
            var local = ParseVersion(StudioVersionText);
            // A remote version that cannot be read reports that nothing is available. An
            // unreadable local version does not block: any readable remote version then counts as
            // newer.
            if (remote == null) { UpdateStatusText = S("Set_UpdateNone"); return; }
            // For example, remote 1.4.0 against local 1.4.0 reports latest, while remote 1.5
            // against local 1.4.2 reports an update.
            if (local != null && remote <= local)
            {
                UpdateStatusText = string.Format(S("Set_UpdateLatest"), StudioVersionText);
                return;
            }
            // Prefers the download URL, then the installer URL, then a built-in fallback address.
            UpdateDownloadUrl = release?.Download?.Url ?? release?.Installer?.Url ?? "https://welrovex.example/download";
            UpdateStatusText = string.Format(S("Set_UpdateAvailable"), release!.Version);
        }
        catch (Exception ex)
        {
            UpdateStatusText = S("Set_UpdateFailed") + " " + ex.Message;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    private static Version? ParseVersion(string? text)
    {
        // Strips any leading v and cuts at the first - or +. For example, "v2.3.1-beta+7" becomes
        // "2.3.1". A bare "2" fails Version.TryParse, which needs at least two parts, so it gives
        // null.
        var core = (text ?? "").Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return Version.TryParse(core, out var v) ? v : null;
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        if (!HasUpdateDownload) return;
        // UseShellExecute hands the URL to the shell, so the default browser opens it.
        Process.Start(new ProcessStartInfo(UpdateDownloadUrl!) { UseShellExecute = true });
    }

    // Reset every Settings-page control to its default value, then apply and save the result once.
    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
        // Resets the UI controls to UiSettings.Default. The studio prefs get fixed defaults: an
        // empty voice (so DefaultAiVoiceCode falls back), the default mic, auto render mode, and
        // the cloud engine with its default local URL.
        var r = await RequestConfirmAsync(S("Set_ResetTitle"), S("Set_ResetBody"),
            S("Set_ResetConfirm"), S("Shell_No"));
        if (r != StudioConfirmResult.Primary) return;
        var d = UiSettings.Default;
        SelectedThemeName = d.Theme.ToString();
        if (!string.Equals(SelectedCulture, d.Culture, StringComparison.OrdinalIgnoreCase))
            SelectCultureCommand.Execute(d.Culture);            // only if it changed
        ShowFooterMetrics = d.ShowFooterMetrics;
        AutoReconnectBroadcast = d.AutoReconnectBroadcast;
        ConfirmStopStream = d.ConfirmStopStream;
        SettingsDefaultZoom = d.DefaultPreviewZoomPercent.ToString();
        if (CanvasOrientation != d.DefaultCanvasOrientation) CanvasOrientation = d.DefaultCanvasOrientation;
        _studioPrefs = new StudioPrefs("", "default",
            StudioPrefs.RenderAuto, false, "cloud",
            "http://127.0.0.1:8791", "cloud");
        // The new prefs are copied into the controls before ApplySettingsChanges, so the apply
        // step reads the reset values rather than the old ones.
        LoadPrefsIntoUi();
        ApplySettingsChanges();
        TakeSettingsSnapshot();   // this is the new saved state — the exit guard must not treat it as dirty
    }

    // Dev-only section visibility.
    public bool ShowDevSettings =>
        Environment.GetEnvironmentVariable("WELROVEX_DEV") == "1";

    // Shopee manual key workflow.
    public bool ShowShopeeShopFields => IsShopeeGoLive && ShopeeAutoLive;
    /// <summary>
    /// Shown only on the Shopee auto-live path, and only while there are no shops.
    /// </summary>
    public bool ShowShopeeConnectHint => ShowShopeeShopFields && !HasShopeeShops;
    public bool ShopeeManualLive => !ShopeeAutoLive;
    /// <summary>
    /// The stream key fields are hidden while either Facebook or Shopee go-live is in auto-live
    /// mode. For example, Shopee go-live with auto-live on hides them; switching to manual shows
    /// them again.
    /// </summary>
    public bool ShowStreamKeyFields =>
        (!IsFacebookGoLive || !FacebookAutoLive)
        && (!IsShopeeGoLive || !ShopeeAutoLive);

    /// <summary>
    /// Raises change notifications for each computed Shopee property. It also refreshes the
    /// Facebook fields, because ShowStreamKeyFields depends on both platforms.
    /// </summary>
    private void NotifyShopeeFields()
    {
        OnPropertyChanged(nameof(ShowStreamKeyFields));
        OnPropertyChanged(nameof(ShowShopeeShopFields));
        OnPropertyChanged(nameof(ShowShopeeConnectHint));
        OnPropertyChanged(nameof(ShopeeManualLive));
        NotifyFacebookFields();
    }

    [RelayCommand]
    private void SetShopeeAutoLive(string? mode)
        => ShopeeAutoLive = mode != "manual";

    private void PrepareShopeeGoLive(StreamPlatform platform)
    {
        IsShopeeGoLive = platform == StreamPlatform.Shopee;
        // Only on Shopee: an empty title gets a default built from the local time, and the shops
        // are loaded without awaiting.
        if (!IsShopeeGoLive) return;
        if (string.IsNullOrWhiteSpace(ShopeeLiveTitle)) ShopeeLiveTitle = DefaultShopeeTitle();
        _ = LoadShopeeShopsForGoLiveAsync();
    }

    private static string DefaultShopeeTitle() => $"Live {DateTime.Now:dd/MM HH:mm}";

    private async Task LoadShopeeShopsForGoLiveAsync()
    {
        await LoadShopeeShopsAsync();
        var keep = SelectedShopeeShop?.Id;
        // Picks the previous shop if it is still present and ready, else the first ready shop,
        // else the first shop, else null.
        var pick = ShopeeShops.FirstOrDefault(s => s.Id == keep && s.LivestreamReady)
                ?? ShopeeShops.FirstOrDefault(s => s.LivestreamReady)
                ?? ShopeeShops.FirstOrDefault();
        SelectedShopeeShop = pick;
        // Checked in this order: no server support outranks no shops, which outranks a selected
        // shop that is not ready.
        if (!ShopeeConfigured)
            ShopeeStatusText = "Máy chủ chưa bật kết nối Shopee — dùng “Dán stream key”.";
        else if (!HasShopeeShops)
            ShopeeStatusText = "Chưa kết nối shop — bấm “Kết nối Shopee”.";
        else if (SelectedShopeeShop is { LivestreamReady: false })
            ShopeeStatusText = "Shop chưa dùng được Livestream — uỷ quyền lại trên web.";
        else if (string.IsNullOrEmpty(ShopeeStatusText)
                 || ShopeeStatusText.StartsWith("Máy chủ", StringComparison.Ordinal)
                 || ShopeeStatusText.StartsWith("Chưa kết nối", StringComparison.Ordinal)
                 || ShopeeStatusText.StartsWith("Shop chưa", StringComparison.Ordinal))
            ShopeeStatusText = "";
    }
}
