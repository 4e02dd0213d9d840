/*
 * Handles the account actions (password change and logging out every device), a throttled
 * renewal-notice check, a fixed list of AI provider keys with their probes, the AI live room
 * window, home-page voice samples, and turning a finished AI live room result into a new studio
 * session. Each command loads the access token from the auth store when it runs and calls the API
 * client with BackendUrl. A revoked session is handed to HandleDeviceRevokedAsync.
 * CreateAiLiveRoomAsync is the longest path: it creates a session card (remote if it can, else
 * local), resets the workspace, saves the product brief and knowledge, adds decor images and text
 * layers, then rebuilds the room view model. Every await uses ConfigureAwait(true), so
 * continuations return to the captured context where bound properties and collections are changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels
{
    public partial class ShellViewModel : ObservableObject
    {
        /// <summary>When the renewal notice was last asked of the server (see RefreshRenewalNoticeAsync).</summary>
        private DateTimeOffset _renewalCheckedAt;

        /// <summary>The voice-sample player's Changed handler is attached (EnsureVoicePreviewSubscribed).</summary>
        private bool _voicePreviewSubscribed;

        /// <summary>
        /// True only when there is notice text and StaffRole is null, so any staff role never sees
        /// the renewal notice.
        /// </summary>
        public bool HasRenewalNotice => !string.IsNullOrEmpty(RenewalNotice) && StaffRole == null;

        [RelayCommand]
        private async Task ChangePasswordAsync()
        {
            // Ignores a second run while one is in flight; the flag is cleared in the finally
            // block whatever the outcome.
            if (IsChangingPassword) return;
            // Cleared before validation so a success state from an earlier change never shows next
            // to a new error message.
            AccountPasswordOk = false;
            if (string.IsNullOrEmpty(AccountCurrentPassword) || string.IsNullOrEmpty(AccountNewPassword))
            {
                AccountPasswordStatus = "Nhập mật khẩu hiện tại và mật khẩu mới.";
                return;
            }

            // Exact string comparison; an empty confirmation fails here because the new password
            // is already known to be non-empty.
            if (AccountNewPassword != AccountConfirmPassword)
            {
                AccountPasswordStatus = "Hai mật khẩu mới chưa khớp.";
                return;
            }

            // The token is read from the store on every call, so a logout or token change
            // elsewhere is seen here.
            var token = _authStore.Load().AccessToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                AccountPasswordStatus = "Chưa đăng nhập máy chủ.";
                return;
            }

            IsChangingPassword = true;
            AccountPasswordStatus = "Đang đổi mật khẩu…";
            try
            {
                await _apiClient.ChangePasswordAsync(BackendUrl, token, AccountCurrentPassword, AccountNewPassword)
                    .ConfigureAwait(true);
                // All three fields are cleared only after the server accepted the change; on any
                // failure they keep what the user typed.
                AccountCurrentPassword = AccountNewPassword = AccountConfirmPassword = "";
                AccountPasswordOk = true;
                AccountPasswordStatus =
                    "Đã đổi mật khẩu. Các thiết bị khác đã được đăng xuất; máy này vẫn đăng nhập.";
            }
            catch (ApiSessionRevokedException revoked)
            {
                // On a revoked session the status text is left as "changing" and the revocation
                // handler takes over.
                await HandleDeviceRevokedAsync(revoked.Reason).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The exception message is treated as a server error code and turned into a user
                // message by DescribePasswordError.
                AccountPasswordStatus = DescribePasswordError(ex.Message);
            }
            finally
            {
                IsChangingPassword = false;
            }
        }

        /// <summary>
        /// Maps a server error code to a user message. "RATE_LIMITED" and "API error 429" share one
        /// message; any other code, for example "TIMEOUT", falls to the default and is shown in
        /// parentheses after the generic text.
        /// </summary>
        internal static string DescribePasswordError(string code) => code switch
        {
            "WRONG_CURRENT_PASSWORD" => "Mật khẩu hiện tại không đúng.",
            "WEAK_PASSWORD" => "Mật khẩu mới cần ít nhất 10 ký tự, có chữ hoa, chữ thường và số.",
            "INVALID_PASSWORD" => "Mật khẩu phải dài 8–128 ký tự.",
            "PASSWORD_REUSED" => "Mật khẩu mới phải khác mật khẩu cũ.",
            "RATE_LIMITED" or "API error 429" => "Thao tác quá nhanh, thử lại sau ít phút.",
            _ => "Không đổi được mật khẩu (" + code + ").",
        };

        [RelayCommand]
        private async Task LogoutAllDevicesAsync()
        {
            // Without a token the command does nothing and shows no status.
            var token = _authStore.Load().AccessToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            // The dialog text depends on IsStreaming; only the Primary result continues, and any
            // other result (cancel or close) returns with nothing changed.
            var confirm = await RequestConfirmAsync(
                    "Đăng xuất mọi thiết bị",
                    IsStreaming
                        ? "Máy này đang phát live. Đăng xuất mọi thiết bị sẽ dừng live và đăng xuất cả máy này. Tiếp tục?"
                        : "Tất cả thiết bị đang dùng tài khoản này (kể cả máy này) sẽ phải đăng nhập lại. Dùng khi nghi ngờ lộ mật khẩu.",
                    "Đăng xuất tất cả", "Hủy", true)
                .ConfigureAwait(true);
            if (confirm != StudioConfirmResult.Primary)
            {
                return;
            }

            try
            {
                // Live is stopped before the server call, so if LogoutAllAsync then fails the
                // stream is already stopped while this machine stays logged in.
                if (IsStreaming)
                {
                    await StopLiveCoreAsync("logout-all").ConfigureAwait(true);
                }

                await _apiClient.LogoutAllAsync(BackendUrl, token).ConfigureAwait(true);
            }
            catch (ApiSessionRevokedException)
            {
                // Already revoked server-side; we're logging out anyway.
            }
            catch (Exception ex)
            {
                // Any other failure reports the error and returns before the local logout, so this
                // machine stays signed in.
                AccountPasswordStatus = "Không đăng xuất được: " + ex.Message;
                return;
            }

            // Reached on success or on a revoked session; LoginStatus is assigned after Logout, so
            // this message is the one left in place whatever Logout sets.
            CloseSettingsWindow();
            Logout();
            LoginStatus = "Đã đăng xuất khỏi mọi thiết bị. Đăng nhập lại để tiếp tục.";
        }

        [RelayCommand]
        private void OpenWebAccount()
        {
            // The account menu is closed before the browser page opens.
            IsAccountMenuOpen = false;
            OpenWebPage("#/tai-khoan-cua-toi");
        }

        [RelayCommand]
        private void OpenLicenses()
        {
            IsAccountMenuOpen = false;
            // The notices file is looked up under the application's base directory; if it is
            // missing, the web terms page is opened instead. With UseShellExecute the system's
            // default handler opens the file or address, and any launch failure is swallowed.
            var notices = System.IO.Path.Combine(AppContext.BaseDirectory, "Legal", "THIRD-PARTY-NOTICES.txt");
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    System.IO.File.Exists(notices) ? notices : "https://vendor-site.example/dieu-khoan/") { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private static void CloseSettingsWindow()
        {
            // Closes only the first SettingsWindow found among the application's open windows,
            // then stops.
            foreach (Window window in System.Windows.Application.Current.Windows)
            {
                if (window is SettingsWindow)
                {
                    window.Close();
                    return;
                }
            }
        }

        /// <summary>
        /// Throttled to one server check per 10 minutes unless force is set. For example, with the
        /// last check at 12:00, a call at 12:06 returns at once and a call at 12:11 asks the
        /// server. Any failure of the request or the build is swallowed, leaving the previous
        /// RenewalNotice in place.
        /// </summary>
        private async Task RefreshRenewalNoticeAsync(bool force = false)
        {
            // _renewalCheckedAt starts at its default minimum value, so the first call always
            // passes this test.
            if (!force && DateTimeOffset.UtcNow - _renewalCheckedAt < TimeSpan.FromMinutes(10))
            {
                return;
            }

            var auth = _authStore.Load();
            // A missing token or a workspace id that is not a Guid returns without stamping the
            // time, so the next call tries again at once.
            if (string.IsNullOrWhiteSpace(auth.AccessToken) ||
                !Guid.TryParse(auth.WorkspaceId, out var wid))
            {
                return;
            }

            // Stamped before the request, so a failed request still counts as a check and is not
            // retried for 10 minutes unless forced.
            _renewalCheckedAt = DateTimeOffset.UtcNow;
            try
            {
                var snap = await _apiClient
                    .GetWorkspaceBillingAsync(BackendUrl, auth.AccessToken, wid)
                    .ConfigureAwait(true);
                // The effective plan code is preferred and falls back to PlanCode when null; the
                // current local time is passed for the notice text.
                RenewalNotice = WelroVex.Studio.Application.Billing.RenewalNotice.Build(
                    snap.EffectivePlanCode ?? snap.PlanCode,
                    snap.PlanStatus,
                    snap.CurrentPeriodEnd,
                    snap.CreditBalance,
                    DateTimeOffset.Now);
                // Trial state is set from the raw PlanCode, not the effective plan code used for
                // the notice.
                ApplyTrialState(snap.PlanCode, snap.PlanStatus, snap.CurrentPeriodEnd);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Filled once by EnsureAiIntegrationProviders. The four category properties below filter
        /// it on each enumeration, so bindings see changes only after NotifyAiProviderGroups raises
        /// change for them.
        /// </summary>
        public ObservableCollection<AiIntegrationProviderVm> AiIntegrationProviders { get; } = new();

        public IEnumerable<AiIntegrationProviderVm> AiTextProviders =>
            AiIntegrationProviders.Where(p => p.Category == Domain.Settings.AiProviderCategory.Text);

        public IEnumerable<AiIntegrationProviderVm> AiImageProviders =>
            AiIntegrationProviders.Where(p => p.Category == Domain.Settings.AiProviderCategory.Image);

        public IEnumerable<AiIntegrationProviderVm> AiVideoProviders =>
            AiIntegrationProviders.Where(p => p.Category == Domain.Settings.AiProviderCategory.Video);

        public IEnumerable<AiIntegrationProviderVm> AiAudioProviders =>
            AiIntegrationProviders.Where(p => p.Category == Domain.Settings.AiProviderCategory.Audio);

        private void EnsureAiIntegrationProviders()
        {
            // Idempotent: a non-empty collection means the list is already built. Otherwise ten
            // providers are added in a fixed order, which is also their order inside each
            // category.
            if (AiIntegrationProviders.Count > 0)
            {
                return;
            }

            // Each provider gets TestAiProviderCoreAsync as its test callback, so a single
            // provider's test and the test-all command share one probe routine.
            void Add(string id, Domain.Settings.AiProviderCategory category, string name, string hint) =>
                AiIntegrationProviders.Add(new AiIntegrationProviderVm(id, category, name, hint, TestAiProviderCoreAsync));

            Add("gemini", Domain.Settings.AiProviderCategory.Text, "Google Gemini", "Text / vision — Google AI Studio key.");
            Add("chatgpt", Domain.Settings.AiProviderCategory.Text, "ChatGPT (OpenAI)", "Text / assistants — OpenAI API key (sk-…).");
            Add("grok", Domain.Settings.AiProviderCategory.Text, "Grok (xAI)", "Text — xAI API key.");
            Add("stability", Domain.Settings.AiProviderCategory.Image, "Stability AI", "Tạo ảnh — Stability platform API key.");
            Add("fal", Domain.Settings.AiProviderCategory.Image, "Fal.ai", "Ảnh / video models — Fal API key (Key … / fal_…).");
            Add("runway", Domain.Settings.AiProviderCategory.Video, "Runway", "Tạo video — Runway API secret.");
            Add("luma", Domain.Settings.AiProviderCategory.Video, "Luma Dream Machine", "Tạo video — Luma API key.");
            Add("kling", Domain.Settings.AiProviderCategory.Video, "Kling AI", "Tạo video — Kling token hoặc fal_… proxy.");
            Add("elevenlabs", Domain.Settings.AiProviderCategory.Audio, "ElevenLabs", "TTS / voice — ElevenLabs API key.");
            Add("vbee", Domain.Settings.AiProviderCategory.Audio, "Vbee", "TTS tiếng Việt — Vbee token.");
        }

        /// <summary>
        /// The grouped properties are computed, so bound lists re-query them only when told here.
        /// </summary>
        private void NotifyAiProviderGroups()
        {
            OnPropertyChanged(nameof(AiTextProviders));
            OnPropertyChanged(nameof(AiImageProviders));
            OnPropertyChanged(nameof(AiVideoProviders));
            OnPropertyChanged(nameof(AiAudioProviders));
        }

        private async Task TestAiProviderCoreAsync(AiIntegrationProviderVm provider, CancellationToken ct)
        {
            // Marks the provider as testing and refreshes its command state before the await, so
            // its test button is disabled during the probe.
            provider.IsTesting = true;
            provider.StatusKind = "checking";
            provider.StatusText = "Đang kiểm tra…";
            provider.NotifyTestCanExecute();
            try
            {
                // A null key is sent as an empty string. A result maps to "ok" or "fail"; a thrown
                // exception also gives "fail" with its message as the status.
                var result = await _aiProbe.ProbeAsync(provider.Id, provider.ApiKey ?? "", ct).ConfigureAwait(true);
                provider.StatusKind = result.Ok ? "ok" : "fail";
                provider.StatusText = result.Message;
            }
            catch (Exception ex)
            {
                provider.StatusKind = "fail";
                provider.StatusText = ex.Message;
            }
            finally
            {
                // Runs in finally so the provider's test button is enabled again after success,
                // failure or cancellation.
                provider.IsTesting = false;
                provider.NotifyTestCanExecute();
            }
        }

        [RelayCommand(CanExecute = nameof(CanTestAllAiKeys))]
        private async Task TestAllAiKeysAsync()
        {
            // A second guard next to CanExecute, for a call that arrives before the command state
            // refreshes.
            if (IsTestingAllAiKeys)
            {
                return;
            }

            IsTestingAllAiKeys = true;
            // The command state is re-evaluated right after the flag is set, so the test-all
            // button is disabled for the whole run.
            TestAllAiKeysCommand.NotifyCanExecuteChanged();
            try
            {
                // Only providers with a non-blank key are tested. The list is a snapshot, so keys
                // edited during the run do not change which providers are probed.
                var withKeys = AiIntegrationProviders.Where(p => !string.IsNullOrWhiteSpace(p.ApiKey)).ToList();
                // With no keys the method returns early; the finally block still clears the flag.
                if (withKeys.Count == 0)
                {
                    SettingsAiStatusText = "Chưa có API key nào để kiểm tra.";
                    return;
                }

                SettingsAiStatusText = $"Đang kiểm tra {withKeys.Count} nhà cung cấp…";
                var ok = 0;
                // Probes run one after another, without a cancellation token.
                foreach (var provider in withKeys)
                {
                    await TestAiProviderCoreAsync(provider, CancellationToken.None).ConfigureAwait(true);
                }

                // The OK count is read from each provider's IsOk after all probes. For example, 3
                // keys with 2 passing gives "2/3 OK".
                ok = withKeys.Count(p => p.IsOk);
                SettingsAiStatusText = $"Đã kiểm tra: {ok}/{withKeys.Count} OK.";
            }
            finally
            {
                IsTestingAllAiKeys = false;
                TestAllAiKeysCommand.NotifyCanExecuteChanged();
            }
        }

        private bool CanTestAllAiKeys() => !IsTestingAllAiKeys;

        /// <summary>The AI live room window while it is open.</summary>
        private AiStudioWindow? _aiStudioWindow;

        [RelayCommand]
        private void OpenAiLiveRoom()
        {
            // The permission check comes first; when DenyWithout returns true nothing else
            // happens.
            if (DenyWithout(Domain.Settings.Rbac.PermAiCreate)) return;
            IsAccountMenuOpen = false;
            // Signed-out users are sent to the Home page with a prompt instead of a room.
            if (!IsAuthenticated)
            {
                LoginStatus = "Đăng nhập để tạo phòng live bằng AI.";
                CurrentPage = ShellPage.Home;
                return;
            }

            // The brief is loaded first because EnsureAiLiveRoom passes
            // AiStudioProductBrief?.SourceUrl into a new room.
            EnsureAiStudioBriefLoaded();
            EnsureAiLiveRoom();
            // EnsureAiLiveRoom leaves AiLiveRoom null when auth or the backend URL is missing.
            if (AiLiveRoom == null)
            {
                return;
            }

            // An open window is reused only when it is bound to the current AiLiveRoom instance;
            // it is restored if minimized and brought to front.
            if (_aiStudioWindow is { ViewModel: { } vm } && ReferenceEquals(vm, AiLiveRoom))
            {
                if (_aiStudioWindow.WindowState == WindowState.Minimized)
                {
                    _aiStudioWindow.WindowState = WindowState.Normal;
                }

                _aiStudioWindow.Activate();
                return;
            }

            // A window bound to an older room is closed and a new one is created with the main
            // window as owner.
            _aiStudioWindow?.Close();
            var window = new AiStudioWindow(AiLiveRoom, System.Windows.Application.Current?.MainWindow);
            // The field is cleared only if it still points at this window, so closing an old
            // window never clears a newer one. Product lists are refreshed fire-and-forget after
            // every close.
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_aiStudioWindow, window))
                {
                    _aiStudioWindow = null;
                }

                _ = RefreshAvatarModalProductsAsync();
                _ = RefreshLibraryProductsIfOpenAsync();
            };
            // Assigned before Show so a repeat call while the window opens finds it.
            _aiStudioWindow = window;
            window.Show();
        }

        private async Task LoadHomeVoicesAsync()
        {
            var auth = _authStore.Load();
            // Starts empty, so a server failure or a signed-out state leads to the public catalog
            // branch.
            IReadOnlyList<ApiAiVoice> voices = Array.Empty<ApiAiVoice>();
            // Server voices are asked for only when signed in with a token and a backend URL; any
            // failure is swallowed.
            if (IsAuthenticated && !string.IsNullOrWhiteSpace(auth.AccessToken) && !string.IsNullOrWhiteSpace(BackendUrl))
            {
                try
                {
                    voices = await _apiClient.GetAiVoicesAsync(BackendUrl, auth.AccessToken).ConfigureAwait(true);
                }
                catch
                {
                    // Fall back to the public catalog below.
                }
            }

            // Server voices replace the list and are marked previewable; catalog voices below use
            // the language as subtitle and are not marked previewable here.
            if (voices.Count > 0)
            {
                HomeVoiceSamples.Clear();
                foreach (var voice in voices)
                {
                    HomeVoiceSamples.Add(new HomeVoiceSampleVm(voice.Name,
                        voice.GenderLabel + " · " + voice.Region, voice.Code) { CanPreview = true });
                }
            }
            else
            {
                try
                {
                    var items = await _remoteLibrary.ListCatalogVoicesAsync().ConfigureAwait(true);
                    // The list is replaced only when the catalog returns items; if both sources
                    // are empty or fail, the existing list stays.
                    if (items.Count > 0)
                    {
                        HomeVoiceSamples.Clear();
                        foreach (var item in items)
                        {
                            HomeVoiceSamples.Add(new HomeVoiceSampleVm(item.Name, item.Language, item.Id));
                        }
                    }
                }
                catch
                {
                    // Keep the static demo list.
                }
            }

            // Runs in every branch, so preview state and explore groups always match the current
            // list.
            RefreshHomeVoicePreview();
            RebuildExploreVoiceGroups();
        }

        /// <summary>Plays (or stops) a voice's sample fetched from the server.</summary>
        [RelayCommand]
        private async Task PlayHomeVoiceAsync(HomeVoiceSampleVm? voice)
        {
            // Ignores a null voice, one without a preview, or one whose sample is still loading.
            if (voice == null || !voice.CanPreview || voice.IsLoading)
            {
                return;
            }

            // Clicking the playing voice stops playback; IsPlaying itself is set by the Changed
            // handler, not here.
            if (voice.IsPlaying)
            {
                VoicePreviewPlayer.Shared.Stop();
                return;
            }

            var auth = _authStore.Load();
            if (string.IsNullOrWhiteSpace(auth.AccessToken) || string.IsNullOrWhiteSpace(BackendUrl))
            {
                return;
            }

            // Subscribes before the first playback so the Changed events it raises update the
            // playing flags.
            EnsureVoicePreviewSubscribed();
            voice.IsLoading = true;
            try
            {
                // The sample is fetched through a factory handed to the shared player, keyed by
                // the voice id.
                await VoicePreviewPlayer.Shared
                    .PlayAsync(voice.Id, () => _apiClient.GetAiVoiceSampleAsync(BackendUrl, auth.AccessToken, voice.Id))
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LastError = "Không tải được giọng mẫu: " + ex.Message;
            }
            finally
            {
                voice.IsLoading = false;
            }
        }

        /// <summary>
        /// Subscribes at most once per view model. The handler sets IsPlaying true only for a
        /// previewable voice whose Id equals the player's Playing value, and false for every other
        /// voice.
        /// </summary>
        private void EnsureVoicePreviewSubscribed()
        {
            if (_voicePreviewSubscribed)
            {
                return;
            }

            _voicePreviewSubscribed = true;
            VoicePreviewPlayer.Shared.Changed += (_, _) =>
            {
                var playingId = VoicePreviewPlayer.Shared.Playing;
                foreach (var voice in HomeVoiceSamples)
                {
                    voice.IsPlaying = voice.CanPreview && voice.Id == playingId;
                }
            };
        }

        private void EnsureAiLiveRoom(bool reset = false)
        {
            // An existing room is kept unless reset is asked for.
            if (!reset && AiLiveRoom != null)
            {
                return;
            }

            var auth = _authStore.Load();
            // Missing auth, a non-Guid workspace id or no backend URL sets AiLiveRoom to null,
            // dropping any earlier room.
            if (!IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken) ||
                !Guid.TryParse(auth.WorkspaceId, out var wid) || string.IsNullOrWhiteSpace(BackendUrl))
            {
                AiLiveRoom = null;
                return;
            }

            // The room gets a copy of HomeAvatarSamples via ToList, so later changes to that list
            // are not seen by it. CreateAiLiveRoomAsync is its callback when the user finishes the
            // room.
            var room = new AiLiveRoomViewModel(
                _apiClient,
                BackendUrl,
                auth.AccessToken,
                wid,
                AiStudioProductBrief?.SourceUrl,
                CreateAiLiveRoomAsync,
                HomeAvatarSamples.ToList(),
                LoadAiStickerOptionsAsync);
            AiLiveRoom = room;
            // A credit change refreshes the backend session; any error there is ignored.
            room.CreditsChanged += async (_, _) =>
            {
                try { await RefreshBackendSessionAsync().ConfigureAwait(true); } catch { /* best-effort */ }
            };
            // Loading starts here and is not awaited, so this method returns while the room is
            // still loading.
            room.LoadAsync();
        }

        private async Task<IReadOnlyList<StickerOptionVm>> LoadAiStickerOptionsAsync()
        {
            // If the catalog is still empty after the local load, the system catalog is fetched
            // first.
            EnsureStickerCatalogItemsLoaded();
            if (_stickerCatalogItems.Count == 0)
            {
                await PrefetchSystemStickerCatalogAsync().ConfigureAwait(true);
            }

            var options = new List<StickerOptionVm>();
            // Takes at most the first 60 items and downloads them one at a time; a failed download
            // or a missing file skips that item.
            foreach (var remote in _stickerCatalogItems.Take(60))
            {
                string? path;
                try
                {
                    path = await EnsureStickerDownloadedAsync(remote).ConfigureAwait(true);
                }
                catch
                {
                    path = null;
                }

                if (path != null && File.Exists(path))
                {
                    // The thumbnail is decoded 112 pixels wide.
                    options.Add(new StickerOptionVm
                    {
                        Id = remote.Id,
                        LocalPath = path,
                        Thumbnail = LoadThumb(path, 112),
                    });
                }
            }

            return options;
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit so the file is not held open,
        /// DecodePixelWidth decodes at that width keeping the aspect, and Freeze lets the image be
        /// used from other threads. Any failure, such as a relative path rejected by the Uri,
        /// returns null.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage? LoadThumb(string path, int width)
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = width;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        private async Task CreateAiLiveRoomAsync(AiLiveRoomResult r)
        {
            // A blank title is replaced by a temporary session title.
            var title = string.IsNullOrWhiteSpace(r.Title) ? BuildTemporarySessionTitle() : r.Title.Trim();
            HomeSessionCardVm? card = null;

            // Save the AI session to the backend first, so it syncs and opening it in the editor later
            // loads this exact content — the left pane and the room must stay one session.
            if (_remoteLibrary.IsConfigured)
            {
                try
                {
                    // The server title is used unless blank. A session limit offers an upgrade and
                    // stops before any local state changes.
                    var remote = await _remoteLibrary.CreateStudioSessionAsync(title, IsPortraitCanvas).ConfigureAwait(true);
                    if (remote != null)
                    {
                        card = new HomeSessionCardVm(remote.Id, string.IsNullOrWhiteSpace(remote.Title) ? title : remote.Title.Trim(), "—", false, remote.IsPortrait);
                    }
                }
                catch (Domain.Library.SessionLimitReachedException limit)
                {
                    await OfferUpgradeForSessionLimitAsync(limit).ConfigureAwait(true);
                    return;
                }
                catch
                {
                    // Offline or the backend is down — fall back to a local-only session below.
                }
            }

            // The local fallback id is the first 8 hex characters of a new Guid, for example
            // "3f2a9c1b"; a local card shows the current time in general format, a remote one
            // shows "—".
            card ??= new HomeSessionCardVm(Guid.NewGuid().ToString("N")[..8], title, DateTime.Now.ToString("g"), false, IsPortraitCanvas);
            card.LastLiveLabel = "—";
            card.StatusBadge = "Nháp";
            // The new card is stamped, placed first, selected and persisted before the workspace
            // reset; the brief, knowledge, decor and text below go into the fresh workspace.
            StampSessionOpened(card);
            MySessions.Insert(0, card);
            SelectedSession = card;
            PersistHomeSessionCards();
            RefreshHomeStats();
            await ResetStudioWorkspaceForNewSessionAsync().ConfigureAwait(true);

            // The product is marked ready with no review needed, gets the formatted script as its
            // draft, and is saved and set as the current brief.
            var product = r.Product;
            product.NeedsReview = false;
            product.Status = "ready";
            product.ScriptDraft = FormatAiScript(r);
            _productBriefStore.Save(product);
            AiStudioProductBrief = product;

            // The knowledge key is "platform:externalId" when ExternalId is set, for example
            // Platform "shop" and ExternalId "123" give "shop:123"; otherwise the product Id.
            var productExternalId = !string.IsNullOrWhiteSpace(product.ExternalId)
                ? product.Platform + ":" + product.ExternalId
                : product.Id;
            // A blank price label falls back to the amount with culture-grouped thousands and "đ";
            // any offers joined with "; " replace the product's own promotion text.
            _knowledgeStore.Save(new Domain.Comments.SessionKnowledge(
                productExternalId,
                product.Name.Trim(),
                string.IsNullOrWhiteSpace(product.PriceLabel) ? $"{product.PriceAmount:N0}đ" : product.PriceLabel.Trim(),
                product.ShippingInfo.Trim(),
                product.AfterSalesPolicy.Trim(),
                product.Variants.Trim(),
                product.Category.Trim(),
                r.Offers is { Count: > 0 } ? string.Join("; ", r.Offers.Select(o => o.Line)) : product.Promotion.Trim(),
                r.ForbiddenTopics,
                product.SellingPointsList));
            // Reloaded so the knowledge just saved is the one in use.
            LoadKnowledge();

            // The background is placed at 0, 0 with full width.
            if (!string.IsNullOrWhiteSpace(r.BackgroundPath))
            {
                await AddAiDecorAsync(r.BackgroundPath, background: true, sticker: false, 0, 0, 1, "AI background").ConfigureAwait(true);
            }

            // An avatar bind failure is logged and the session build continues.
            if (!string.IsNullOrWhiteSpace(r.AvatarId))
            {
                try
                {
                    await BindCatalogAvatarModelAsync(r.AvatarId).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    LogAvatarBind("AI room avatar bind fail: " + ex.Message);
                }
            }

            // The product image goes at x 0.55, y 0.5 with width 0.4.
            if (!string.IsNullOrWhiteSpace(r.ProductImagePath))
            {
                await AddAiDecorAsync(r.ProductImagePath, background: false, sticker: false,
                        0.55, 0.5, 0.4, "Sản phẩm (AI)")
                    .ConfigureAwait(true);
            }

            // A sticker image is added only when both its path and its text are present.
            if (!string.IsNullOrWhiteSpace(r.StickerPath) && !string.IsNullOrWhiteSpace(r.StickerText))
            {
                await AddAiDecorAsync(r.StickerPath, background: false, sticker: true,
                        0.56, 0.17, 0.4, "Sticker")
                    .ConfigureAwait(true);
            }

            var texts = new List<Domain.Library.TextLayerDocument>();
            // Blank values are skipped. X and Y are clamped so the box stays inside the canvas;
            // for example x 0.03 with width 0.92 may range from 0 to 0.08, so 0.03 is kept.
            void AddText(string value, double x, double y, double width, double height, int size, string color, string align)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                texts.Add(new Domain.Library.TextLayerDocument
                {
                    // Ids as the studio gives them (first "text", then t2, t3…), so each upsert
                    // keeps its own host source.
                    Id = texts.Count == 0 ? Domain.Library.TextLayerDocument.LegacyId : "t" + (texts.Count + 1),
                    Text = value.Trim(),
                    X = Math.Clamp(x, 0, 1 - width),
                    Y = Math.Clamp(y, 0, 1 - height),
                    W = width,
                    H = height,
                    FontSize = size,
                    OutlineSize = 3,
                    Color = color,
                    Align = align,
                });
            }

            // Added in order headline, promo, price, then sticker text. With all four present the
            // ids are LegacyId, t2, t3, t4; a blank one shifts the rest, for example a blank
            // headline gives the promo LegacyId.
            AddText(r.Headline, 0.03, 0.03, 0.92, 0.07, 46, "#FFFFFFFF", "center");
            AddText(r.PromoBanner, 0.03, 0.105, 0.92, 0.05, 34, "#FFFFD166", "center");
            AddText(r.PriceTag, 0.03, 0.82, 0.55, 0.08, 56, "#FFFF3F68", "left");
            // The sticker text is placed whenever a sticker path exists, even when no sticker
            // image was added above because the text was blank, in which case AddText skips it
            // anyway.
            if (!string.IsNullOrWhiteSpace(r.StickerPath))
            {
                AddText(r.StickerText, 0.58, 0.195, 0.36, 0.06, 36, "#FFFFFFFF", "center");
            }

            // Layers are applied, the scene rebuilt and the layout persisted before the live push;
            // each layer is then loaded into the editor before its upsert, and upsert failures are
            // ignored.
            if (texts.Count > 0)
            {
                ApplyTextLayersFromDocument(texts);
                RebuildSceneLayers();
                PersistSceneLayout();
                foreach (var layer in texts)
                {
                    LoadTextIntoEditor(layer);
                    try
                    {
                        await UpsertDecorTextLiveAsync(true).ConfigureAwait(true);
                    }
                    catch
                    {
                        // The layout is persisted; the next go-live pass will retry the live text.
                    }
                }

                // One scene refresh after all text layers, not one per layer.
                ScheduleLiveSceneRefresh();
            }

            if (!string.IsNullOrWhiteSpace(r.PinnedComment))
            {
                // The pinned comment is copied for the user; a clipboard failure is ignored.
                try { Clipboard.SetText(r.PinnedComment); } catch { /* clipboard can be busy */ }
            }

            // The status reports script, FAQ and on-screen text counts, and mentions the copied
            // pinned comment only when there was one.
            AiLiveRoomStatus = $"Đã tạo “{title}” từ AI: {r.Script.Count} đoạn kịch bản, {r.Faq.Count} câu hỏi, {texts.Count} chữ trên màn hình."
                               + (string.IsNullOrWhiteSpace(r.PinnedComment) ? "" : " Bình luận ghim đã được sao chép.");
            LastError = "";
            // A fresh room view model replaces the finished one, built with the new brief's source
            // URL.
            EnsureAiLiveRoom(reset: true);
            try
            {
                // Session refresh is best-effort; a failure leaves the created session in place.
                await RefreshBackendSessionAsync().ConfigureAwait(true);
            }
            catch
            {
                // Best-effort — credits/debit may already reflect server state.
            }
        }

        private async Task AddAiDecorAsync(string path, bool background, bool sticker,
            double x, double y, double w, string name)
        {
            // A missing file is skipped silently.
            if (!File.Exists(path))
            {
                return;
            }

            // Imported as decor with a thumbnail and without selecting it into the session; a null
            // card stops here.
            var card = ImportIntoLibrary(Domain.Library.MediaRole.Decor, path, background, generateThumb: true, selectIntoSession: false);
            if (card == null)
            {
                return;
            }

            var item = card.Item;
            item.DisplayName = name;
            item.IsSticker = sticker;
            item.IsLibraryOnly = false;
            // A background is only flagged; its placement fields are not set here. Other items get
            // free-fit placement from x, y and w.
            if (background)
            {
                item.IsBackground = true;
            }
            else
            {
                MediaAspectProbe.ApplyToItem(item);
                // An aspect of 0.01 or less is treated as unknown and replaced by 1.0.
                var aspect = item.AspectRatio > 0.01 ? item.AspectRatio : 1.0;
                item.FitMode = "free";
                item.NormW = w;
                // The height follows from the width, the image aspect and CurrentCanvasAspect. For
                // example, w 0.4, image aspect 2.0 and CurrentCanvasAspect 0.5625 give 0.4 / 2.0 *
                // 0.5625 = 0.1125. The result is then clamped to the range from
                // 0.04 to 0.9.
                item.NormH = Math.Clamp(w / aspect * CurrentCanvasAspect, 0.04, 0.9);
                // X and Y are clamped so the item stays inside the canvas; for example the sticker
                // at x 0.56 with width 0.4 may go up to 0.6, so 0.56 is kept.
                item.NormX = Math.Clamp(x, 0, 1 - item.NormW);
                item.NormY = Math.Clamp(y, 0, 1 - item.NormH);
            }

            // The catalog is persisted and the scene rebuilt first; when the broadcast is
            // connected the item is bound into the live host now, otherwise a scene refresh is
            // scheduled.
            PersistLibraryCatalog();
            RebuildSceneLayers();
            RefreshDecorLibraryVisible();
            if (_broadcast.IsConnected)
            {
                await BindDecorIntoLiveHostAsync(card).ConfigureAwait(true);
            }
            else
            {
                ScheduleLiveSceneRefresh();
            }
        }

        /// <summary>
        /// Builds a markdown-style script: a title heading, then per segment a heading with seconds
        /// and kind, the trimmed text, an optional AI voice path line and a blank line. The FAQ,
        /// offers and pinned comment sections appear only when non-empty, and trailing whitespace
        /// is trimmed.
        /// </summary>
        private static string FormatAiScript(AiLiveRoomResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"# {result.Title}");
            sb.AppendLine();
            foreach (var segment in result.Script)
            {
                sb.AppendLine($"## {segment.Title} ({segment.Seconds}s · {segment.Kind})");
                sb.AppendLine(segment.Text.Trim());
                if (segment.AudioPath is { } voicePath)
                {
                    sb.AppendLine($"🔊 Giọng AI: {voicePath}");
                }

                sb.AppendLine();
            }
            if (result.Faq.Count > 0)
            {
                sb.AppendLine("## Câu hỏi thường gặp");
                foreach (var qa in result.Faq)
                {
                    sb.AppendLine($"- {qa.Question.Trim()} → {qa.Answer.Trim()}");
                }

                sb.AppendLine();
            }
            if (result.Offers is { Count: > 0 } offers)
            {
                sb.AppendLine("## Ưu đãi (đã duyệt)");
                foreach (var offer in result.Offers)
                {
                    sb.AppendLine($"- [{offer.Sticker.Text}] {offer.Line} — CTA: {offer.Cta}");
                }

                sb.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(result.PinnedComment))
            {
                sb.AppendLine($"## Bình luận ghim\n{result.PinnedComment.Trim()}");
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Analysis is allowed only when none is running and the link is not blank.
        /// </summary>
        private bool CanAnalyzeAiStudioProductLink() => !AiStudioAnalyzing && !string.IsNullOrWhiteSpace(AiStudioProductLink);

    }
}
