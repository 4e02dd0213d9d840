/*
 * Drives the home hub of the shell view model. ParkSessionForHomeAsync tears down a running studio
 * session before the user returns home: it resets preview and JPEG pipeline state, stops live
 * output and the playlist, and resets or strips the broadcast scene. The rest sets localized
 * labels, computes the sidebar and page layout values from HomeHubSection and
 * IsHomeSidebarCollapsed, and runs the contact form with its arithmetic captcha and mailto
 * hand-off. Most home values are computed properties with no backing field, so the Notify helpers
 * must be called after the collections or flags they read change, or bound views keep stale
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels
{
    public partial class ShellViewModel : ObservableObject
    {
        /// <summary>
        /// Ordered teardown: stop the voice host first, reset preview and pipeline state, stop
        /// streaming if needed, then clear local playback and preview before touching the broadcast
        /// connection. The outer catch swallows every failure, so a throw partway through skips the
        /// remaining steps without reporting it.
        /// </summary>
        private async Task ParkSessionForHomeAsync()
        {
            StopVoiceHost();
            try
            {
                // Bumps the generation counter before anything else, so any refresh that captured
                // the earlier value sees a newer one.
                Interlocked.Increment(ref _liveSceneRefreshGeneration);
                _studioActivateInFlight = false;
                _previewPreferJpegUntilUtc = DateTime.MinValue;
                _previewFpsEma = 0;
                _jpegAdaptiveMaxW = 0;
                _jpegLastAdaptPaintN = 0;
                // These JPEG counters and flags are written with Interlocked because other threads
                // touch them. Exchanging them to zero or null resets pending frames, the pause
                // state and in-flight fetch markers for the next session.
                Interlocked.Exchange(ref _jpegDropCount, 0);
                Interlocked.Exchange(ref _jpegPaintN, 0);
                Interlocked.Exchange(ref _jpegPausePipeline, 0);
                Interlocked.Exchange(ref _jpegPauseSinceUtcTicks, 0L);
                Interlocked.Exchange(ref _jpegPending, null);
                Interlocked.Exchange(ref _jpegHasPending, 0);
                Interlocked.Exchange(ref _jpegFetchInFlight, 0);
                _uiLagEmaMs = 0;
                _uiLagMaxMs = 0;
                // Clears the cached source-id-to-path map, so the next session binds host sources
                // from scratch.
                _hostBoundPathBySourceId.Clear();
                if (IsStreaming)
                {
                    // Live output is stopped only when streaming. The string names the reason
                    // "back-home", and the two flags are passed through as shown.
                    await StopLiveSafelyAsync("back-home", false, true);
                }

                _playlist.Stop();
                _playlistSession = null;
                HasAvatarLoaded = false;
                SetPlayingAvatar(null);
                PlaylistStatusText = "";
                StopPreviewLoop();
                IsPreviewLive = false;
                IsPreviewLoading = false;
                PreviewFrame = null;
                // When the broadcast link is down the method returns here, so neither the scene
                // reset nor the mic mute below runs.
                if (!_broadcast.IsConnected)
                {
                    return;
                }

                try
                {
                    // The first choice is to recreate the "main" scene. Only when that call throws
                    // does the catch remove sources one by one.
                    await _broadcast.CreateSceneAsync("main");
                }
                catch
                {
                    // The set ignores case, so ids that differ only in letter case are removed
                    // once. Duplicate adds from the loops below have no effect.
                    var removeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "avatar"
                    };
                    foreach (var layer in SceneLayers)
                    {
                        if (!string.IsNullOrWhiteSpace(layer.SourceId))
                        {
                            removeIds.Add(layer.SourceId);
                        }
                    }

                    // Adds the fixed decor slot ids decor_0 to decor_15 and decor_bg_0 to
                    // decor_bg_15, whether or not such sources exist.
                    for (var di = 0; di < 16; di++)
                    {
                        removeIds.Add($"decor_{di}");
                        removeIds.Add($"decor_bg_{di}");
                    }

                    foreach (var layer in SceneLayers)
                    {
                        if (!string.IsNullOrWhiteSpace(layer.SourceId))
                        {
                            removeIds.Add(layer.SourceId!);
                        }
                    }

                    // Decor library entries may map to their own source ids. Blank results from
                    // ResolveDecorSourceId are skipped.
                    foreach (var c in DecorLibrary)
                    {
                        var id = ResolveDecorSourceId(c);
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            removeIds.Add(id);
                        }
                    }

                    // For each id: set volume to zero, then mute, then remove. Each call has its
                    // own catch, so a missing source or failed call never stops the other steps or
                    // ids.
                    foreach (var id in removeIds)
                    {
                        try
                        {
                            await _broadcast.SetVolumeAsync(id, 0);
                        }
                        catch
                        {
                            // 忽略
                        }

                        try
                        {
                            await _broadcast.SetMutedAsync(id, true);
                        }
                        catch
                        {
                            // 忽略
                        }

                        try
                        {
                            await _broadcast.RemoveSourceAsync(id);
                        }
                        catch
                        {
                            // 忽略
                        }
                    }
                }

                // The microphone is muted and then its volume set to zero on both paths, whether
                // the scene was recreated or sources were removed one by one.
                try
                {
                    await _broadcast.SetMutedAsync("mic", true);
                }
                catch
                {
                    // 忽略
                }

                try
                {
                    await _broadcast.SetVolumeAsync("mic", 0);
                }
                catch
                {
                    // 忽略
                }
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Reloads every home-screen label from the localizer, then rebuilds the lists and
        /// summaries that hold localized text. Call it after the UI language changes so bound
        /// labels switch over.
        /// </summary>
        private void RefreshHomeStrings()
        {
        LoginTitle = _localizer["Home_LoginTitle"];
        LoginSubtitle = _localizer["Home_LoginSubtitle"];
        LoginEmailLabel = _localizer["Home_LoginEmail"];
        LoginPasswordLabel = _localizer["Home_LoginPassword"];
        BackendUrlLabel = _localizer["Home_BackendUrl"];
        LoginForgotLabel = _localizer["Home_LoginForgot"];
        LoginRegisterPrompt = _localizer["Home_LoginRegisterPrompt"];
        LoginRegisterLabel = _localizer["Home_LoginRegister"];
        LoginLegalPrefix = _localizer["Home_LoginLegalPrefix"];
        LoginTermsLabel = _localizer["Home_LoginTerms"];
        LoginPrivacyLabel = _localizer["Home_LoginPrivacy"];
        LoginButtonLabel = _localizer["Home_LoginButton"];
        LoginKicker = _localizer["Home_LoginKicker"];
        LoginHeadline = _localizer["Home_LoginHeadline"];
        LoginDescription = _localizer["Home_LoginDescription"];
        LogoutLabel = _localizer["Home_Logout"];
        UpgradeLabel = _localizer["Shell_Upgrade"];
        BackToHomeLabel = _localizer["Home_BackToHome"];
        SessionSelectLabel = _localizer["Home_SessionSelect"];
        MySessionsLabel = _localizer["Home_MySessions"];
        DiscoverTemplatesLabel = _localizer["Home_DiscoverTemplates"];
        CreateSessionLabel = _localizer["Home_CreateSession"];
        ExploreMoreLabel = _localizer["Home_ExploreMore"];
        EnterSessionLabel = _localizer["Home_EnterSession"];
        DeleteSessionLabel = _localizer["Home_DeleteSession"];
        ViewTemplateLabel = _localizer["Home_ViewTemplate"];
        RefreshTemplateActionLabels();
        AvatarSamplesLabel = _localizer["Home_AvatarSamples"];
        VoiceSamplesLabel = _localizer["Home_VoiceSamples"];
        GuideLabel = _localizer["Home_Guide"];
        GuideBody = _localizer["Home_GuideBody"];
        ContactLabel = _localizer["Home_Contact"];
        ContactBody = _localizer["Home_ContactBody"];
        ContactEmail = SupportEmail;
        ContactHours = _localizer["Home_ContactHours"];
        ContactOnlineLabel = _localizer["Home_ContactOnline"];
        RebuildGuideSteps();
        RebuildTemplateIndustryFilterOptions();
        RebuildTemplateAspectFilterOptions();
        RefreshHomeGreeting();
        RefreshHomeStats();
        RefreshHomeHubStrings();

        // Usage labels are formatted from one format string with the current culture. For example,
        // a template with UsageCount 12 gets the Home_UsageCount text with 12 put in its
        // placeholder. Only entries with IsTemplate set are touched.
        var usageFmt = _localizer["Home_UsageCount"];
        foreach (var t in DiscoverTemplates.Where(c => c.IsTemplate))
        {
            t.UsageLabel = string.Format(CultureInfo.CurrentCulture, usageFmt, t.UsageCount);
        }

        // Runs after the usage labels are rewritten, so the refreshed visible list holds the new
        // text.
        RefreshVisibleTemplates();
        }

        /// <summary>
        /// The WebPage section counts as home for content, container and nav highlighting, so the
        /// Home nav item stays selected while a web page is shown.
        /// </summary>
        public bool ShowHomeHubContent => HomeHubSection is HomeHubSection.Home or HomeHubSection.WebPage;

        public bool ShowAiStudioHubContent => HomeHubSection == HomeHubSection.AiStudio;

        public bool ShowHomeAiContainer => HomeHubSection is HomeHubSection.Home or HomeHubSection.WebPage;

        public bool IsHomeNavSelected => HomeHubSection is HomeHubSection.Home or HomeHubSection.WebPage;

        public bool IsAiStudioNavSelected => HomeHubSection == HomeHubSection.AiStudio;

        public bool IsHomeSidebarExpanded => !IsHomeSidebarCollapsed;

        /// <summary>
        /// Sidebar widths in device-independent units: 280 when expanded and 72 when collapsed. The
        /// plan bar is 224 or 40 to fit inside.
        /// </summary>
        public double HomeSidebarWidth => IsHomeSidebarCollapsed ? 72 : 280;

        public double HomeSidebarPlanBarWidth => IsHomeSidebarCollapsed ? 40 : 224;

        /// <summary>
        /// The main area's left margin follows the sidebar: 280 + 24 = 304 when expanded, 72 + 24 =
        /// 96 when collapsed, with a fixed top of 52.
        /// </summary>
        public Thickness HomeMainAreaMargin => new(HomeSidebarWidth + 24, 52, 0, 0);

        /// <summary>
        /// The hub frame keeps 12 units of gutter on each side of the sidebar. That gives a left
        /// margin of 12 + 280 + 12 = 304 expanded, or 96 collapsed.
        /// </summary>
        public Thickness HomeHubFrameMargin => new(12 + HomeSidebarWidth + 12, 12, 12, 12);

        public string HomeSidebarToggleTooltip => IsHomeSidebarCollapsed ? SidebarExpandTooltip : SidebarCollapseTooltip;

        /// <summary>
        /// The grid shows only on the Avatars page, once loading has finished and at least one
        /// avatar is visible. The skeleton shows during loading, and the section shows while either
        /// of these holds.
        /// </summary>
        public bool ShowExploreAvatarGrid => ShowAvatarsPage && !IsExploreAvatarLoading && VisibleExploreAvatars.Count > 0;

        public bool ShowExploreAvatarSkeleton => ShowAvatarsPage && IsExploreAvatarLoading;

        public bool ShowTemplateAvatarsSection => ShowAvatarsPage && (IsExploreAvatarLoading || VisibleExploreAvatars.Count > 0);

        /// <summary>
        /// Eight placeholder items that a skeleton list can bind to while explore avatars load.
        /// </summary>
        public IReadOnlyList<int> ExploreAvatarSkeletonSlots { get; } = Enumerable.Range(0, 8).ToArray();

        /// <summary>
        /// These four properties are computed from the loading flag and the visible avatar list.
        /// They raise no change notice on their own, so this must be called whenever either input
        /// changes.
        /// </summary>
        private void NotifyExploreAvatarLoadingUi()
        {
            OnPropertyChanged(nameof(ShowExploreAvatarGrid));
            OnPropertyChanged(nameof(ShowExploreAvatarSkeleton));
            OnPropertyChanged(nameof(ShowTemplateAvatarsSection));
            OnPropertyChanged(nameof(TemplateAvatarsHeader));
        }

        /// <summary>
        /// Sets the loading flag, then yields to the dispatcher at Background priority so the
        /// skeleton can render before the poster work starts.
        /// </summary>
        private async Task PrepareExploreAvatarTabAsync()
        {
            IsExploreAvatarLoading = true;
            try
            {
                await Dispatcher.Yield(DispatcherPriority.Background);
                await HydrateAvatarPostersAsync();
                RefreshVisibleExploreAvatars();
                // The short 180 ms pause keeps the skeleton on screen briefly after the grid is
                // filled, so the loading state does not flash.
                await Task.Delay(180);
            }
            catch
            {
                // 忽略
            }
            finally
            {
                // Cleared in finally, so a failed hydrate still leaves the skeleton state and
                // shows whatever avatars are visible.
                IsExploreAvatarLoading = false;
            }
        }

        [RelayCommand]
        private void ToggleHomeSidebar()
        {
            IsHomeSidebarCollapsed = !IsHomeSidebarCollapsed;
        }

        [RelayCommand]
        private void SelectHomeHub()
        {
            HomeHubSection = HomeHubSection.Home;
        }

        [RelayCommand]
        private void SelectAiStudioHub()
        {
            // Sets the section to Home, not AiStudio, before opening the AI live room.
            HomeHubSection = HomeHubSection.Home;
            OpenAiLiveRoom();
        }

        [RelayCommand]
        private void AiStudioCreateAvatar()
        {
            HomeHubSection = HomeHubSection.Home;
            // Uses the command generated for OpenCreateAvatarModal, so that command's own
            // CanExecute and logic apply.
            OpenCreateAvatarModalCommand.Execute(null);
        }

        [RelayCommand]
        private void AiStudioCreateDecor()
        {
            AiStudioStatus = _localizer["Home_AiStudioDecorSoon"];
        }

        [RelayCommand]
        private void AiStudioCreateScript()
        {
            // With a product brief present, a script is generated from it. Without one, the user
            // sees a status message instead.
            if (AiStudioProductBrief is not null)
            {
                AiStudioGenerateScriptFromBrief();
                return;
            }

            AiStudioStatus = _localizer["Home_AiStudioScriptSoon"];
        }

        [RelayCommand]
        private void OpenWebPage(string? target)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            var url = target.StartsWith('#')
                ? StudioApiDefaults.WebAccountUrl(BackendUrl) + target.TrimStart('#', '/')
                : "https://www.hostedcast.example" + target;
            try
            {
                // UseShellExecute hands the URL to the system's default handler. Launch failures
                // are swallowed, so a click that opens nothing gives no feedback.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // ignore
            }
        }

        [RelayCommand]
        private void OpenUserGuide()
        {
            IsAccountMenuOpen = false;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UserGuideUrl) { UseShellExecute = true });
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Closes the account menu and resets every form field except the email, which is prefilled
        /// from the signed-in user or left empty. Then it issues a fresh captcha before showing the
        /// modal and moving focus to its scrim.
        /// </summary>
        [RelayCommand]
        private void OpenContactModal()
        {
            IsAccountMenuOpen = false;
            ContactFormName = "";
            ContactFormEmail = CurrentUserEmail ?? "";
            ContactFormSubject = "";
            ContactFormMessage = "";
            ContactCaptchaInput = "";
            ContactFormStatus = "";
            RefreshContactCaptcha();
            ShowContactModal = true;
            FocusGlobalModalScrim();
        }

        [RelayCommand]
        private void CloseContactModal()
        {
            ShowContactModal = false;
            ContactFormStatus = "";
        }

        [RelayCommand]
        private void RefreshContactCaptcha()
        {
            var rnd = Random.Shared;
            var a = rnd.Next(2, 10);
            var b = rnd.Next(1, 9);
            _contactCaptchaExpected = a + b;
            ContactCaptchaQuestion = $"{a} + {b}";
            ContactCaptchaInput = "";
        }

        [RelayCommand(CanExecute = nameof(CanSendContactMail))]
        private async Task SendContactMailAsync()
        {
            if (IsSendingContact)
            {
                return;
            }

            // Validation runs in a fixed order and stops at the first failure, showing only that
            // one message: name, email, subject, then message, then captcha.
            if (string.IsNullOrWhiteSpace(ContactFormName))
            {
                ContactFormStatus = _localizer["Home_ContactNeedName"];
                return;
            }

            if (string.IsNullOrWhiteSpace(ContactFormEmail) || !IsValidEmail(ContactFormEmail))
            {
                ContactFormStatus = _localizer["Home_ContactNeedEmail"];
                return;
            }

            if (string.IsNullOrWhiteSpace(ContactFormSubject))
            {
                ContactFormStatus = _localizer["Home_ContactNeedSubject"];
                return;
            }

            // The message must have at least 10 characters after trimming, so "  hello  " (5
            // characters) is rejected.
            if (string.IsNullOrWhiteSpace(ContactFormMessage) || ContactFormMessage.Trim().Length < 10)
            {
                ContactFormStatus = _localizer["Home_ContactNeedMessage"];
                return;
            }

            // A blank, non-numeric or wrong answer fails. A failure also draws a new question, so
            // one question cannot be guessed again and again.
            if (!int.TryParse((ContactCaptchaInput ?? "").Trim(), out var captchaAnswer) ||
                captchaAnswer != _contactCaptchaExpected)
            {
                ContactFormStatus = _localizer["Home_ContactCaptchaFail"];
                RefreshContactCaptcha();
                return;
            }

            // The flag is set and the command re-queried, so CanSendContactMail disables the send
            // button until finally resets it.
            IsSendingContact = true;
            SendContactMailCommand.NotifyCanExecuteChanged();
            ContactFormStatus = _localizer["Home_ContactSending"];
            try
            {
                await Task.Delay(450);
                var to = ContactEmail;
                // Subject and body are URI-escaped so spaces, line breaks and '&' survive inside
                // the mailto query. The body starts with the sender's name and address, then the
                // message.
                var subject = Uri.EscapeDataString(ContactFormSubject.Trim());
                var body = Uri.EscapeDataString(
                    $"Từ: {ContactFormName.Trim()} <{ContactFormEmail.Trim()}>\n\n{ContactFormMessage.Trim()}");
                var mailto = $"mailto:{to}?subject={subject}&body={body}";
                try
                {
                    // Opens the default mail client with a prefilled draft and does not send
                    // anything itself. If no handler is registered, the error is swallowed and the
                    // status below still reports success.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailto) { UseShellExecute = true });
                }
                catch
                {
                    // no mail client
                }

                ContactFormStatus = _localizer["Home_ContactSent"];
                // Leaves the success status visible for 900 ms before closing the modal.
                await Task.Delay(900);
                ShowContactModal = false;
            }
            catch (Exception ex)
            {
                ContactFormStatus = ex.Message;
            }
            finally
            {
                IsSendingContact = false;
                SendContactMailCommand.NotifyCanExecuteChanged();
            }
        }

        private bool CanSendContactMail() => !IsSendingContact;

        /// <summary>
        /// The MailAddress constructor throws on malformed input, which becomes false. The explicit
        /// '@' check then adds a further requirement on the raw string.
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            try
            {
                _ = new System.Net.Mail.MailAddress(email.Trim());
                return email.Contains('@', StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        private void RefreshSidebarPlanUsage()
        {
            // SidebarSessionsNumber counts only entries that are not templates, while
            // SidebarSessionsText formats the full MySessions count.
            SidebarPlanName = PlanDisplayName(_cachedPlan);
            SidebarCreditsText = string.Format(CultureInfo.CurrentCulture, _localizer["Home_SidebarCreditsFmt"], _cachedCredits);
            // The progress bar fills against 2000 credits and is clamped to [0.08, 1]. For
            // example, 100 credits gives 0.05, raised to 0.08 so a sliver stays visible. 1000
            // gives 0.5, and 5000 gives 2.5, capped to 1.
            SidebarCreditsProgress = Math.Clamp(_cachedCredits / 2000d, 0.08, 1);
            SidebarCreditsNumber = _cachedCredits.ToString("N0", CultureInfo.CurrentCulture);
            SidebarSessionsNumber = MySessions.Count(c => !c.IsTemplate).ToString(CultureInfo.CurrentCulture);
            SidebarSessionsText = string.Format(CultureInfo.CurrentCulture, _localizer["Home_SidebarSessionsFmt"], MySessions.Count);
        }

        private void RefreshExploreFeature()
        {
            // Picks the feature template in order: first trending visible template, then any
            // visible template, then any discover template. If none exist, the localized fallback
            // text is used with no image.
            var feature = VisibleTemplates.FirstOrDefault(t => t.IsTemplate && t.IsTrending)
                ?? VisibleTemplates.FirstOrDefault(t => t.IsTemplate)
                ?? DiscoverTemplates.FirstOrDefault(t => t.IsTemplate);
            if (feature is null)
            {
                ExploreFeatureTitle = _localizer["Home_ExploreFeatureFallbackTitle"];
                ExploreFeatureSubtitle = _localizer["Home_ExploreFeatureFallbackSub"];
                ExploreFeatureImage = null;
                return;
            }

            ExploreFeatureTitle = feature.Title;
            // The subtitle is the aspect label alone when there is no usage label, otherwise
            // "aspect · usage".
            ExploreFeatureSubtitle = string.IsNullOrWhiteSpace(feature.UsageLabel)
                ? feature.AspectLabel
                : feature.AspectLabel + " · " + feature.UsageLabel;
            ExploreFeatureImage = feature.DisplayImage;
        }

        /// <summary>
        /// Sets navigation, sidebar, AI studio and contact labels, then the tooltip and sidebar
        /// summaries that are built from them. HomeSidebarToggleTooltip is computed, so its change
        /// is raised here after both tooltip strings are replaced.
        /// </summary>
        private void RefreshHomeHubStrings()
        {
            NavHomeLabel = _localizer["Home_NavHome"];
            NavAiStudioLabel = _localizer["Home_NavAiStudio"];
            NavExploreLabel = _localizer["Home_NavExplore"];
            NavLibraryLabel = _localizer["Home_NavLibrary"];
            RefreshHomePageStrings();
            OpenGuideLabel = _localizer["Home_OpenGuide"];
            SidebarPlanTitle = _localizer["Home_SidebarPlanTitle"];
            SidebarUsageLabel = _localizer["Home_SidebarUsage"];
            SidebarCreditsLabel = _localizer["Home_StatCredits"];
            SidebarSessionsLabel = _localizer["Home_StatSessions"];
            ExploreTabLiveLabel = _localizer["Home_ExploreTabLive"];
            ExploreTabAvatarLabel = _localizer["Home_ExploreTabAvatar"];
            ExploreTabVoiceLabel = _localizer["Home_ExploreTabVoice"];
            AiStudioHeader = _localizer["Home_AiStudioHeader"];
            AiStudioHeaderSub = _localizer["Home_AiStudioHeaderSub"];
            AiStudioLinkPlaceholder = _localizer["Home_AiStudioLinkPlaceholder"];
            AiStudioOrLabel = _localizer["Home_AiStudioOr"];
            AiStudioCreateAvatarLabel = _localizer["Home_AiStudioCreateAvatar"];
            AiStudioCreateDecorLabel = _localizer["Home_AiStudioCreateDecor"];
            AiStudioCreateScriptLabel = _localizer["Home_AiStudioCreateScript"];
            AiStudioCreateAvatarHint = _localizer["Home_AiStudioCreateAvatarHint"];
            AiStudioCreateDecorHint = _localizer["Home_AiStudioCreateDecorHint"];
            AiStudioCreateScriptHint = _localizer["Home_AiStudioCreateScriptHint"];
            AiStudioAnalyzeLabel = _localizer["Home_AiStudioAnalyze"];
            RefreshAiStudioProductStrings();
            ContactModalTitle = _localizer["Home_ContactModalTitle"];
            ContactModalSubtitle = _localizer["Home_ContactModalSubtitle"];
            ContactSendLabel = _localizer["Home_ContactSend"];
            ContactNameLabel = _localizer["Home_ContactName"];
            ContactSubjectLabel = _localizer["Home_ContactSubject"];
            ContactMessageLabel = _localizer["Home_ContactMessage"];
            ContactCaptchaLabel = _localizer["Home_ContactCaptcha"];
            ContactPhoneLabel = _localizer["Home_ContactPhone"];
            ContactWebsiteLabel = _localizer["Home_ContactWebsite"];
            SidebarCollapseTooltip = _localizer["Home_SidebarCollapse"];
            SidebarExpandTooltip = _localizer["Home_SidebarExpand"];
            OnPropertyChanged(nameof(HomeSidebarToggleTooltip));
            RefreshSidebarPlanUsage();
            RefreshExploreFeature();
        }

        /// <summary>
        /// Finds the first open MainWindow and focuses its element named GlobalModalScrim, so
        /// keyboard input goes to the modal layer. If the window or element is missing, nothing
        /// happens, and exceptions are ignored.
        /// </summary>
        private void FocusGlobalModalScrim()
        {
            try
            {
                var win = System.Windows.Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
                if (win?.FindName("GlobalModalScrim") is System.Windows.UIElement scrim)
                    scrim.Focus();
            }
            catch
            {
                // ignore
            }
        }

        public bool ShowScriptsPage => HomeHubSection == HomeHubSection.Scripts;
        public bool ShowAvatarsPage => HomeHubSection == HomeHubSection.Avatars;
        /// <summary>
        /// The import panel shows on both the Products and Avatars pages.
        /// </summary>
        public bool ShowValraLinImport => ShowProductsPage || ShowAvatarsPage;
        public bool ShowProductsPage => HomeHubSection == HomeHubSection.Products;
        public bool ShowVoicesPage => HomeHubSection == HomeHubSection.Voices;

        /// <summary>
        /// Sections without their own entry, including Home, WebPage and AiStudio, fall back to the
        /// home nav label.
        /// </summary>
        public string HomePageTitle => HomeHubSection switch
        {
            HomeHubSection.Scripts => NavScriptsLabel,
            HomeHubSection.Avatars => NavAvatarsLabel,
            HomeHubSection.Products => NavProductsLabel,
            HomeHubSection.Voices => NavVoicesLabel,
            _ => NavHomeLabel,
        };

        /// <summary>
        /// Only the four library pages have a subtitle. Every other section gets an empty string.
        /// </summary>
        public string HomePageSubtitle => HomeHubSection switch
        {
            HomeHubSection.Scripts => "Host AI nói gì, chiếu video nào cho từng sản phẩm — soạn một lần, dùng lại cho mọi phiên live.",
            HomeHubSection.Avatars => "Người dẫn live thay bạn — chọn mẫu có sẵn hoặc tạo từ video của chính bạn.",
            HomeHubSection.Products => "Thông tin để host AI giới thiệu đúng và trả lời khách chính xác trong lúc live.",
            HomeHubSection.Voices => "Nghe thử và chọn giọng hợp phong cách shop — dùng cho avatar và trả lời comment.",
            _ => "",
        };

        public bool ShowPageSearch => HomeHubSection is HomeHubSection.Scripts or HomeHubSection.Avatars or HomeHubSection.Products or HomeHubSection.Voices;

        public int LibraryScriptCount => _libraryScriptSource.Count;
        /// <summary>
        /// These badge strings are empty when the count is zero. The scripts and products badges
        /// are also empty until their library has loaded, so a bound badge shows nothing until a
        /// real count exists. The avatars badge has no loaded check.
        /// </summary>
        public string NavScriptsCount => !_libraryScriptsLoaded || LibraryScriptCount <= 0 ? "" : LibraryScriptCount.ToString(CultureInfo.CurrentCulture);
        public string NavAvatarsCount => LibraryAvatarCount <= 0 ? "" : LibraryAvatarCount.ToString(CultureInfo.CurrentCulture);
        public string NavProductsCount => !_libraryProductsLoaded || LibraryProductCount <= 0 ? "" : LibraryProductCount.ToString(CultureInfo.CurrentCulture);
        public string MyScriptsHeader => $"Kịch bản của tôi ({LibraryLiveScripts.Count})";
        /// <summary>
        /// Add-template placeholder slots are left out of the count, as add-slot avatars are in
        /// TemplateAvatarsHeader.
        /// </summary>
        public string TemplateScriptsHeader => $"Kịch bản mẫu ({VisibleTemplates.Count(t => !t.IsAddTemplateSlot)})";
        public string MyAvatarsHeader => $"Avatar của tôi ({LibraryAvatars.Count})";
        public string TemplateAvatarsHeader => $"Avatar mẫu ({VisibleExploreAvatars.Count(a => !a.IsAddSlot)})";
        public string MyProductsHeader => $"Sản phẩm của tôi ({LibraryProducts.Count})";
        public string HomeSessionsHeader => $"Phiên live ({LibrarySessions.Count})";
        public int ExploreVoiceCount => ExploreVoices.Count;
        public string VoicesHeader => $"Giọng AI ({ExploreVoices.Count})";

        /// <summary>
        /// Fixed placeholder sequences of 3 and 8 items for skeleton rows and grids.
        /// </summary>
        public IReadOnlyList<int> SkeletonSlots3 { get; } = Enumerable.Range(0, 3).ToArray();
        public IReadOnlyList<int> SkeletonSlots8 { get; } = Enumerable.Range(0, 8).ToArray();

        /// <summary>
        /// Skeletons show only while a load is running and the matching list is still empty. Once
        /// items exist, they stay visible during a reload instead of being replaced by
        /// placeholders.
        /// </summary>
        public bool ShowSessionsSkeleton => IsHomeDataLoading && LibrarySessions.Count == 0;
        public bool ShowScriptsSkeleton => IsLibraryScriptsLoading && LibraryLiveScripts.Count == 0;
        /// <summary>
        /// Constant false, which also keeps ShowTemplatesSkeleton and ShowTemplatesEmpty false
        /// whatever the loading state.
        /// </summary>
        public bool ShowTemplateScriptsSection => false;
        public bool ShowTemplatesSkeleton => ShowTemplateScriptsSection && IsHomeDataLoading && VisibleTemplates.Count == 0;
        public bool ShowTemplatesEmpty => ShowTemplateScriptsSection && !IsHomeDataLoading && VisibleTemplates.Count == 0;
        public bool ShowMyAvatarsSkeleton => IsHomeDataLoading && LibraryAvatars.Count == 0;
        public bool ShowProductsSkeleton => IsLibraryProductsLoading && LibraryProducts.Count == 0;
        /// <summary>
        /// The voice skeleton shows while no explore voices exist and either home data is loading
        /// or no home voice samples are present.
        /// </summary>
        public bool ShowVoicesSkeleton => (IsHomeDataLoading || HomeVoiceSamples.Count == 0) && ExploreVoices.Count == 0;

        /// <summary>
        /// Raises change notices for every skeleton and empty-state flag. Call it after any loading
        /// flag or library collection these properties read changes.
        /// </summary>
        private void NotifyHomeSkeletons()
        {
            OnPropertyChanged(nameof(ShowSessionsSkeleton));
            OnPropertyChanged(nameof(ShowScriptsSkeleton));
            OnPropertyChanged(nameof(ShowTemplatesSkeleton));
            OnPropertyChanged(nameof(ShowTemplatesEmpty));
            OnPropertyChanged(nameof(ShowMyAvatarsSkeleton));
            OnPropertyChanged(nameof(ShowProductsSkeleton));
            OnPropertyChanged(nameof(ShowVoicesSkeleton));
            OnPropertyChanged(nameof(LibrarySessionsEmpty));
            OnPropertyChanged(nameof(LibraryAvatarsEmpty));
            OnPropertyChanged(nameof(LibraryScriptsEmpty));
            OnPropertyChanged(nameof(LibraryProductsEmpty));
        }

        /// <summary>
        /// Extends NotifyHomeSkeletons with the nav badge counts and section headers, then
        /// refreshes the home steps. Use it after library counts change, since these headers and
        /// badges hold no stored values.
        /// </summary>
        private void NotifyHomeNavCounts()
        {
            NotifyHomeSkeletons();
            OnPropertyChanged(nameof(LibraryScriptCount));
            OnPropertyChanged(nameof(NavScriptsCount));
            OnPropertyChanged(nameof(NavAvatarsCount));
            OnPropertyChanged(nameof(NavProductsCount));
            OnPropertyChanged(nameof(MyScriptsHeader));
            OnPropertyChanged(nameof(TemplateScriptsHeader));
            OnPropertyChanged(nameof(MyAvatarsHeader));
            OnPropertyChanged(nameof(TemplateAvatarsHeader));
            OnPropertyChanged(nameof(MyProductsHeader));
            OnPropertyChanged(nameof(HomeSessionsHeader));
            OnPropertyChanged(nameof(VoicesHeader));
            RefreshHomeSteps();
        }
    }
}
