/*
 * Drives the signed-in home dashboard and the login flow around it. It turns DiscoverTemplates
 * into the filtered VisibleTemplates list and the industry filter chips, and builds the greeting,
 * the minute clock and the stat chips. It keeps the plan badge in step with the account.
 * LoginAsync and SetFirstPasswordAsync share the IsLoggingIn flag through CanLogin. After a
 * session is applied, the add-template slot, the action labels, the visible templates and the
 * shell visibility are rebuilt in that order. SyncShellVisibility starts or stops the clock timer
 * as the home page appears or goes away. CreateSession makes a remote or local session card and
 * then resets the studio workspace for it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// An empty filter matches every avatar, and a missing age matches no non-empty filter.
    /// Otherwise the match is case-insensitive equality or containment in either direction. For
    /// example, age "adult" matches the filter "young adult" through the reverse check.
    /// </summary>
    private static bool AvatarAgeMatches(string? avatarAge, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(avatarAge))
        {
            return false;
        }

        if (string.Equals(avatarAge, filter, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        return avatarAge.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
               || filter.Contains(avatarAge, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Puts an "all" option with a null Value first. Next come the catalog industries in catalog
    /// order, then industries that only templates use, sorted. Example: catalog [Food, Beauty] and
    /// template industries [beauty, Tech] give All, Food, Beauty, Tech.
    /// </summary>
    private void RebuildTemplateIndustryFilterOptions()
    {
        // The old value is read before Clear so the selection can be restored by value once the
        // options are rebuilt.
        var keepValue = SelectedTemplateIndustryFilter?.Value;
        TemplateIndustryFilterOptions.Clear();
        var allLabel = _localizer["Home_IndustryAll"];
        // An empty localized label, or one starting with '[', is replaced by the built-in
        // Vietnamese fallback.
        if (string.IsNullOrWhiteSpace(allLabel) || allLabel.StartsWith('['))
        {
            allLabel = "Tất cả ngành";
        }

        TemplateIndustryFilterOptions.Add(new HomeIndustryFilterOption(null, allLabel));
        // The comparer is case-insensitive, so "Beauty" and "beauty" collapse into one entry and
        // the spelling added first is kept.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var name in CatalogIndustryNames.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            seen.Add(name.Trim());
        }

        foreach (var name in DiscoverTemplates
                     .Where(t => !t.IsAddTemplateSlot)
                     .Select(t => t.Industry)
                     .Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            seen.Add(name.Trim());
        }

        foreach (var name in CatalogIndustryNames.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            var trimmed = name.Trim();
            // Remove doubles as a duplicate guard: a catalog name that repeats is emitted only
            // once. After this loop, seen holds only industries that come from templates alone.
            if (!seen.Remove(trimmed))
            {
                continue;
            }

            TemplateIndustryFilterOptions.Add(new HomeIndustryFilterOption(trimmed, trimmed));
        }

        // Template-only industries are appended after the catalog ones, in culture-aware
        // alphabetical order.
        foreach (var name in seen.OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase))
        {
            TemplateIndustryFilterOptions.Add(new HomeIndustryFilterOption(name, name));
        }

        // A null keepValue matches the "all" option, because string.Equals treats two nulls as
        // equal. If the old industry has vanished, the first option ("all") is selected.
        SelectedTemplateIndustryFilter =
            TemplateIndustryFilterOptions.FirstOrDefault(o =>
                string.Equals(o.Value, keepValue, StringComparison.CurrentCultureIgnoreCase))
            ?? TemplateIndustryFilterOptions.FirstOrDefault();
        // The option objects are new instances, so their IsSelected flags must be set again.
        SyncIndustryFilterSelection(SelectedTemplateIndustryFilter);
    }

    /// <summary>
    /// Narrows the non-slot templates by industry, then by aspect, then by the library search text.
    /// It shows at most 48 of them. The add slot is shown only to catalog editors and bypasses
    /// every filter.
    /// </summary>
    private void RefreshVisibleTemplates()
    {
        VisibleTemplates.Clear();
        // A missing aspect selection behaves like HomeAspectFilter.All.
        var aspect = SelectedTemplateAspectFilter?.Value ?? HomeAspectFilter.All;
        var industry = SelectedTemplateIndustryFilter?.Value;
        var addSlot = DiscoverTemplates.FirstOrDefault(t => t.IsAddTemplateSlot);
        IEnumerable<HomeSessionCardVm> pool = DiscoverTemplates.Where(t => !t.IsAddTemplateSlot);
        if (!string.IsNullOrWhiteSpace(industry))
        {
            pool = pool.Where(t =>
                string.Equals(t.Industry, industry, StringComparison.CurrentCultureIgnoreCase));
        }

        pool = aspect switch
        {
            HomeAspectFilter.Landscape => pool.Where(t => !t.IsPortrait),
            HomeAspectFilter.Portrait => pool.Where(t => t.IsPortrait),
            _ => pool,
        };

        if (addSlot is not null && IsTemplateCatalogEditor)
        {
            // The add slot goes in before the filtered cards and does not count toward the 48 cap,
            // so editors can see up to 49 entries.
            VisibleTemplates.Add(addSlot);
        }

        // The search runs over the title and the industry joined by a space, so a query can hit
        // either field.
        pool = pool.Where(t => LibraryMatches($"{t.Title} {t.Industry}"));

        foreach (var card in pool.Take(48))
        {
            VisibleTemplates.Add(card);
        }
        // The nav counts and the explore feature read the lists just rebuilt, so they refresh
        // last.
        NotifyHomeNavCounts();
        RefreshExploreFeature();
    }

    /// <summary>
    /// Copies the first eight voice samples into the preview and then rebuilds the explore voice
    /// groups from the same data.
    /// </summary>
    private void RefreshHomeVoicePreview()
    {
        HomeVoicePreview.Clear();
        foreach (var sample in HomeVoiceSamples.Take(8))
        {
            HomeVoicePreview.Add(sample);
        }

        RebuildExploreVoiceGroups();
    }

    /// <summary>
    /// Keeps the add-template card at index 0 for catalog editors and removes it for everyone else.
    /// It creates the card only when none exists, so repeated calls are harmless.
    /// </summary>
    private void EnsureAddTemplateSlot()
    {
        var existing = DiscoverTemplates.FirstOrDefault(t => t.IsAddTemplateSlot);
        if (!IsTemplateCatalogEditor)
        {
            if (existing is not null)
            {
                DiscoverTemplates.Remove(existing);
            }

            return;
        }

        if (existing is not null)
        {
            // Indexing [0] is safe here, since existing came from this list and so the list is not
            // empty.
            if (!ReferenceEquals(DiscoverTemplates[0], existing))
            {
                DiscoverTemplates.Remove(existing);
                DiscoverTemplates.Insert(0, existing);
            }

            return;
        }

        // The card is flagged IsAddTemplateSlot, and the filtering, labelling and selection logic
        // all check that flag.
        var add = new HomeSessionCardVm(AddTemplateSlotId, "Thêm template", "Tạo mẫu mới", isTemplate: true, true)
        {
            IsAddTemplateSlot = true,
            Industry = "",
            UsageLabel = "",
            AccentHex = "#22C55E",
            ActionLabel = "Thêm template",
        };
        DiscoverTemplates.Insert(0, add);
    }

    /// <summary>
    /// Editors get the edit label and others get the localized "use" label. An empty or
    /// '['-prefixed translation falls back to a built-in label. The add slot always keeps its own
    /// label.
    /// </summary>
    private void RefreshTemplateActionLabels()
    {
        var useLabel = IsTemplateCatalogEditor
            ? "Sửa template"
            : _localizer["Home_UseTemplate"];
        if (string.IsNullOrWhiteSpace(useLabel) || useLabel.StartsWith('['))
        {
            useLabel = IsTemplateCatalogEditor ? "Sửa template" : "Sử dụng";
        }

        UseTemplateLabel = useLabel;
        foreach (var card in DiscoverTemplates.Where(c => c.IsTemplate))
        {
            card.ActionLabel = card.IsAddTemplateSlot ? "Thêm template" : useLabel;
        }
    }

    /// <summary>
    /// An option counts as selected when it is the same instance, or when it has the same Value
    /// (case-insensitive) and the same Label. A null selection clears every flag.
    /// </summary>
    private void SyncIndustryFilterSelection(HomeIndustryFilterOption? selected)
    {
        foreach (var option in TemplateIndustryFilterOptions)
        {
            option.IsSelected = selected is not null
                && (ReferenceEquals(option, selected)
                    || (string.Equals(option.Value, selected.Value, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(option.Label, selected.Label, StringComparison.Ordinal)));
        }
    }

    [RelayCommand]
    private void SelectIndustryFilter(HomeIndustryFilterOption? option)
    {
        // A null parameter from the view is ignored, so the current filter stays as it is.
        if (option is null)
        {
            return;
        }

        SelectedTemplateIndustryFilter = option;
    }

    /// <summary>
    /// Derives a display name from the part of the email before '@'. Separators are turned into
    /// spaces and the first letter is capitalized. Example: "tran.minh_a@x" becomes "Tran minh a".
    /// An empty email falls back to "bạn". The localized template receives the name as {0}.
    /// </summary>
    private void RefreshHomeGreeting()
    {
        var local = string.IsNullOrWhiteSpace(CurrentUserEmail)
            ? ""
            : CurrentUserEmail.Split('@')[0];
        local = string.Join(" ", local.Split(new[] { '.', '_', '-', '+' }, StringSplitOptions.RemoveEmptyEntries))
            .Trim();
        var display = local.Length > 0
            ? char.ToUpper(local[0], CultureInfo.CurrentCulture) + local[1..]
            : "bạn";
        var raw = _localizer["Home_Greeting"];
        GreetingText = string.IsNullOrWhiteSpace(raw) || raw.StartsWith('[')
            ? $"Xin chào, {display}"
            : string.Format(CultureInfo.CurrentCulture, raw, display);
        // The clock text is refreshed along with the greeting, so both show current values when
        // the home page appears.
        TickHomeClock();
    }

    /// <summary>
    /// Uses the long weekday-and-date pattern, and falls back to the culture's general "g" format
    /// if formatting throws.
    /// </summary>
    private void TickHomeClock()
    {
        try
        {
            HomeClockText = DateTime.Now.ToString(
                "dddd, dd/MM/yyyy · HH:mm",
                CultureInfo.CurrentCulture);
        }
        catch
        {
            HomeClockText = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Creates at most one timer, with a one-minute interval. The immediate tick fills the clock
    /// right away instead of leaving it stale until the first interval ends.
    /// </summary>
    private void EnsureHomeClockTimer()
    {
        if (_homeClockTimer is not null)
        {
            return;
        }

        _homeClockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1),
        };
        _homeClockTimer.Tick += (_, _) => TickHomeClock();
        _homeClockTimer.Start();
        TickHomeClock();
    }

    private void StopHomeClockTimer()
    {
        if (_homeClockTimer is null)
        {
            return;
        }

        // The field is reset to null after Stop so that EnsureHomeClockTimer can build a fresh
        // timer next time.
        _homeClockTimer.Stop();
        _homeClockTimer = null;
    }

    /// <summary>
    /// Builds three chips: session count (templates excluded), sessions that have gone live, and
    /// credits. Staff with a daily limit see remaining over limit, floored at zero. Example: limit
    /// 500 with 620 used shows "0 / 500". Everyone else sees the cached credit balance.
    /// </summary>
    private void RefreshHomeStats()
    {
        HomeStats.Clear();
        var sessions = MySessions.Where(s => !s.IsTemplate).ToList();
        HomeStats.Add(new HomeStatChipVm(
            HomeStatKind.Sessions,
            _localizer["Home_StatSessions"],
            sessions.Count.ToString(CultureInfo.CurrentCulture)));
        HomeStats.Add(new HomeStatChipVm(
            HomeStatKind.LastLive,
            "Đã live",
            sessions.Count(s => s.HasLived).ToString(CultureInfo.CurrentCulture)));
        HomeStats.Add(IsStaffAccount && StaffCreditDailyLimit is { } dailyLimit
            ? new HomeStatChipVm(
                HomeStatKind.Credits,
                "Credit hôm nay",
                $"{Math.Max(0, dailyLimit - StaffCreditsUsedToday).ToString("N0", CultureInfo.CurrentCulture)} / {dailyLimit.ToString("N0", CultureInfo.CurrentCulture)}")
            : new HomeStatChipVm(
                HomeStatKind.Credits,
                _localizer["Home_StatCredits"],
                _cachedCredits.ToString("N0", CultureInfo.CurrentCulture)));
        RefreshSidebarPlanUsage();
        RefreshHomeSteps();
    }

    /// <summary>
    /// The guest home shows whenever the user is not authenticated. The other two views need
    /// authentication plus a matching page, so on any other page all three stay hidden. Only the
    /// logged-in home keeps the clock timer running.
    /// </summary>
    private void SyncShellVisibility()
    {
        ShowGuestHome = !IsAuthenticated;
        ShowLoggedInHome = IsAuthenticated && CurrentPage == ShellPage.Home;
        ShowStudio = IsAuthenticated && CurrentPage == ShellPage.Studio;
        if (ShowLoggedInHome)
        {
            RefreshStaffAccessSoon();
            RefreshHomeGreeting();
            EnsureHomeClockTimer();
            EnsureHomePagesData();
        }
        else
        {
            StopHomeClockTimer();
        }
    }

    // Mật khẩu tạm do chủ shop tạo — xác nhận mật khẩu mới rồi đăng nhập lại.
    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task SetFirstPasswordAsync()
    {
        // The challenge token is saved by LoginAsync when the server demands a password change.
        // Without it the form is hidden and the method does nothing.
        var challenge = _passwordChangeToken;
        if (challenge is not { Length: > 0 })
        {
            LoginNeedsNewPassword = false;
            return;
        }

        // This checks only that the new password is non-empty and matches its confirmation. Any
        // server rejection comes back through DescribePasswordError.
        if (string.IsNullOrEmpty(LoginNewPassword) || LoginNewPassword != LoginNewPasswordConfirm)
        {
            LoginStatus = "Hai mật khẩu mới chưa khớp.";
            return;
        }

        // IsLoggingIn makes CanLogin false, which disables both login commands until the finally
        // block runs.
        IsLoggingIn = true;
        LoginCommand.NotifyCanExecuteChanged();
        try
        {
            // The call sends the challenge token together with the temporary password still held
            // in LoginPassword.
            await _apiClient
                .ChangePasswordAsync(BackendUrl, challenge, LoginPassword, LoginNewPassword)
                .ConfigureAwait(true);
            // The new password replaces LoginPassword so the LoginAsync call below signs in with
            // it. Clearing the token hides the form.
            LoginPassword = LoginNewPassword;
            LoginNewPassword = LoginNewPasswordConfirm = "";
            LoginNeedsNewPassword = false;
            _passwordChangeToken = null;
            RequestLoginPasswordRefresh?.Invoke();
        }
        catch (Exception exception)
        {
            LoginStatus = DescribePasswordError(exception.Message);
            // This return skips the automatic re-login, and the finally block still clears the
            // busy state.
            return;
        }
        finally
        {
            IsLoggingIn = false;
            LoginCommand.NotifyCanExecuteChanged();
        }

        // Runs after the finally block has cleared IsLoggingIn. LoginAsync is called directly,
        // sets its own busy state and re-validates the inputs.
        await LoginAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Raised only after a successful password change, once LoginPassword holds the new value.
    /// </summary>
    public event Action? RequestLoginPasswordRefresh;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        // Email, password and backend URL are checked in that order. Each failure shows its own
        // localized status and returns before the busy flag is set.
        var email = (LoginEmail ?? "").Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            LoginStatus = _localizer["Home_LoginNeedEmail"];
            return;
        }

        if (string.IsNullOrEmpty(LoginPassword))
        {
            LoginStatus = _localizer["Home_LoginNeedPassword"];
            return;
        }

        if (string.IsNullOrWhiteSpace(BackendUrl))
        {
            LoginStatus = _localizer["Home_LoginNeedBackend"];
            return;
        }

        IsLoggingIn = true;
        LoginStatus = _localizer["Home_LoginConnecting"];
        LoginCommand.NotifyCanExecuteChanged();
        try
        {
            var session = await ConnectWithDeviceSlotAsync(email, LoginPassword).ConfigureAwait(true);
            // A null session ends the attempt quietly, and the finally block still re-enables the
            // commands.
            if (session is null)
            {
                return;
            }

            LoginNeedsNewPassword = false;
            CurrentPage = ShellPage.Home;
            // The session is applied before the template and visibility refreshes below, so they
            // see the new account state.
            ApplyBackendSession(session);
            // The localized message receives the API version, plan and credits as {0}, {1} and
            // {2}.
            LoginStatus = string.Format(
                _localizer["Home_LoginOkApi"],
                session.ApiVersion,
                session.Plan,
                session.Credits);
            EnsureAddTemplateSlot();
            RefreshTemplateActionLabels();
            RefreshVisibleTemplates();
            SyncShellVisibility();
            // These awaits run in order: app config first, then home data, then the optional
            // automatic entry into the studio.
            await EnsureStudioAppConfigAsync().ConfigureAwait(true);
            await RefreshHomeFromApiAsync().ConfigureAwait(true);
            await TryAutoEnterStudioSessionAsync().ConfigureAwait(true);
        }
        catch (ApiPasswordChangeRequiredException passwordChange)
        {
            // Mật khẩu tạm do chủ shop tạo: lưu challenge, hiện form đặt mật khẩu mới.
            _passwordChangeToken = passwordChange.AccessToken;
            // Setting this flag shows the new-password form, which SetFirstPasswordCommand then
            // submits using the saved token.
            LoginNeedsNewPassword = true;
            LoginStatus = "Đây là mật khẩu tạm do chủ shop tạo — đặt mật khẩu mới (ít nhất 10 ký tự, có chữ hoa, chữ thường và số).";
        }
        catch (Exception exception)
        {
            LoginStatus = exception.Message;
        }
        finally
        {
            IsLoggingIn = false;
            LoginCommand.NotifyCanExecuteChanged();
            // Both commands share CanLogin, so both must re-evaluate once the flag clears.
            SetFirstPasswordCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Blocks both login commands while a request is running, which stops double submission.
    /// </summary>
    private bool CanLogin() => !IsLoggingIn;

    /// <summary>
    /// An empty plan gives an empty string. Credits are always grouped with the vi-VN culture
    /// whatever the UI culture is, so 12500 shows as "12.500".
    /// </summary>
    private static string FormatPlanCredits(string? plan, int credits)
    {
        if (string.IsNullOrWhiteSpace(plan))
        {
            return "";
        }

        return $"{PlanDisplayName(plan)} · {credits.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"))} credit";
    }

    private void ApplyPlanBadge(string? plan)
    {
        // _cachedPlan defaults to "Free" when no plan is given. IsFreePlan treats empty, "free",
        // "trial" and "none" as free.
        var normalized = (plan ?? "").Trim();
        _cachedPlan = string.IsNullOrWhiteSpace(normalized) ? "Free" : normalized;
        var key = normalized.ToLowerInvariant();
        IsFreePlan = key is "" or "free" or "trial" or "none";
        // An empty plan already counts as free, so the middle condition always holds. The badge
        // therefore depends only on being signed in and having no staff role.
        ShowPlanBadge = IsAuthenticated
                        && (!string.IsNullOrEmpty(normalized) || IsFreePlan)
                        && StaffRole is null;
        ShowUpgradeButton = IsAuthenticated && IsFreePlan && StaffRole is null;
        PlanBadgeIsAccent = !IsFreePlan;
        if (!ShowPlanBadge)
        {
            PlanBadgeText = "";
            return;
        }

        // The key was lowercased invariantly, so "PREMIUM" also maps to "Premium". Unknown plans
        // get a shortened, title-cased label.
        PlanBadgeText = key switch
        {
            "free" or "none" or "trial" or "" => "Free",
            "premium" => "Premium",
            "internal-dev" or "internal" or "dev" => "Dev",
            _ => FormatPlanBadgeLabel(normalized),
        };
    }

    /// <summary>
    /// Cuts the plan name to 14 characters and title-cases it. Example: "team pro annual" becomes
    /// "team pro annua" and then "Team Pro Annua". An empty name gives "Free".
    /// </summary>
    private static string FormatPlanBadgeLabel(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return "Free";
        }

        if (trimmed.Length > 14)
        {
            trimmed = trimmed[..14];
        }

        try
        {
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(trimmed.ToLowerInvariant());
        }
        catch
        {
            // If title-casing throws, only the first character is upper-cased and the rest
            // lower-cased.
            return char.ToUpperInvariant(trimmed[0]) + trimmed[1..].ToLowerInvariant();
        }
    }

    /// <summary>
    /// Stores the plan and credits and rebuilds the stat chips. The non-staff credit chip reads
    /// _cachedCredits.
    /// </summary>
    private void CachePlanCredits(string plan, int credits)
    {
        _cachedCredits = credits;
        _cachedPlan = string.IsNullOrWhiteSpace(plan) ? "Free" : plan.Trim();
        RefreshHomeStats();
    }

    /// <summary>
    /// When the trial has ended, the trial-ended offer runs instead. Otherwise a confirm dialog
    /// names the session limit, using 1 when the server sent none, and the primary button opens
    /// UpgradePlan.
    /// </summary>
    private async Task OfferUpgradeForSessionLimitAsync(SessionLimitReachedException limit)
    {
        if (limit.TrialEnded)
        {
            IsTrialEnded = true;
            await OfferUpgradeForTrialEndedAsync().ConfigureAwait(true);
            return;
        }

        var max = limit.MaxSessions ?? 1;
        if (await RequestConfirmAsync(
                "Đã đạt giới hạn phiên live",
                $"Gói Free tạo được {max} phiên live. Nâng cấp Premium để tạo không giới hạn phiên — hoặc xóa phiên cũ rồi tạo lại.",
                primaryText: "Nâng cấp Premium",
                secondaryText: "Để sau").ConfigureAwait(true) == StudioConfirmResult.Primary)
        {
            UpgradePlan();
        }
    }

    [RelayCommand]
    private void UpgradePlan()
    {
        // Closes the account menu, and only owners get past the DenyUnlessOwner check.
        IsAccountMenuOpen = false;
        if (DenyUnlessOwner())
        {
            return;
        }

        var auth = _authStore.Load();
        // Checkout needs a signed-in user, a stored token, a workspace id that parses as a Guid
        // and a backend URL. Otherwise it sends the user home with a status message.
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken)
            || !Guid.TryParse(auth.WorkspaceId, out var workspaceId)
            || string.IsNullOrWhiteSpace(BackendUrl))
        {
            LoginStatus = "Đăng nhập để nâng cấp gói.";
            CurrentPage = ShellPage.Home;
            return;
        }

        try
        {
            // RefreshBackendSessionAsync is passed in so the checkout can reload the session after
            // a purchase.
            var checkout = new PlanCheckoutWindow(new PlanCheckoutViewModel(
                _apiClient, BackendUrl, auth.AccessToken!, workspaceId, RefreshBackendSessionAsync));
            // The active window, or else the main window, owns the dialog so it stays centered
            // over whatever the user is looking at.
            var owner = System.Windows.Application.Current?.Windows
                            .OfType<Window>()
                            .FirstOrDefault(w => w.IsActive)
                        ?? System.Windows.Application.Current?.MainWindow;
            // Guards against making the dialog its own owner, which WPF does not allow.
            if (owner is not null && !ReferenceEquals(owner, checkout))
            {
                checkout.Owner = owner;
            }

            checkout.ShowDialog();
            if (owner is SettingsWindow)
            {
                _ = RefreshAccountUsageAsync(); // Cài đặt đang mở (không modal) — refresh số liệu ngay sau checkout
            }
        }
        catch (Exception exception)
        {
            // Any failure opening the checkout is shown in LastError instead of escaping the
            // command.
            LastError = $"Checkout: {exception.Message}";
        }
    }

    /// <summary>
    /// Reconnects with the stored token and this device's id, applies the session and reloads home
    /// data. There is no catch, so failures reach the caller.
    /// </summary>
    private async Task RefreshBackendSessionAsync()
    {
        var auth = _authStore.Load();
        var token = auth.AccessToken;
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(BackendUrl))
        {
            return;
        }

        var session = await _apiClient
            .ConnectWithTokenAsync(BackendUrl, token, DeviceIdentity.Id, "0.2.0-studio").ConfigureAwait(true);
        ApplyBackendSession(session);
        await RefreshHomeFromApiAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Performs the same reconnect without the home reload. Any failure is ignored, so the previous
    /// plan and credits stay in place.
    /// </summary>
    private async Task RefreshCreditsAsync()
    {
        var auth = _authStore.Load();
        if (string.IsNullOrWhiteSpace(auth.AccessToken) || string.IsNullOrWhiteSpace(BackendUrl))
        {
            return;
        }

        try
        {
            var session = await _apiClient
                .ConnectWithTokenAsync(BackendUrl, auth.AccessToken!, DeviceIdentity.Id, "0.2.0-studio")
                .ConfigureAwait(true);
            ApplyBackendSession(session);
        }
        catch
        {
        }
    }

    private static string InitialsFromEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return "?";
        }

        var local = email.Split('@')[0].Trim();
        return local.Length > 0 ? char.ToUpperInvariant(local[0]).ToString() : "?";
    }

    [RelayCommand]
    private void Logout()
    {
        // The heartbeat stops first so no device ping goes out with a token that is about to be
        // dropped.
        StopDeviceHeartbeat();
        IsAccountMenuOpen = false;
        ClearCatalogTemplateEditorState();
        var auth = _authStore.Load();
        var backend = BackendUrl;
        // The token is read before _authStore.Clear below. The server logout is not awaited, so
        // the UI resets even if the network is slow or down.
        var token = auth.AccessToken;
        if (!string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(backend))
        {
            _ = _apiClient.LogoutAsync(backend, token);
        }
        IsAuthenticated = false;
        RenewalNotice = "";
        CurrentUserEmail = "";
        UserInitials = "";
        BackendPlanLabel = "";
        // Runs after IsAuthenticated is false, so the badge and the upgrade button both hide.
        ApplyPlanBadge(null);
        ApplyAuthClaims(null, null);
        CurrentPage = ShellPage.Home;
        LoginStatus = "";
        _studioAppConfigLoaded = false;
        CatalogIndustryNames.Clear();
        _authStore.Clear();
        _remoteLibrary.SetEditorEmail(null);
        _remoteLibrary.SetAccessToken(null);
        // The template slot, labels, visible list and shell views are recomputed against the
        // cleared account state.
        EnsureAddTemplateSlot();
        RefreshTemplateActionLabels();
        RefreshVisibleTemplates();
        SyncShellVisibility();
        _ = ParkSessionForHomeAsync();
    }

    [RelayCommand]
    private void OpenStudio()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        // Fire-and-forget, so exceptions from OpenStudioAsync are not observed here.
        _ = OpenStudioAsync();
    }

    private async Task OpenStudioAsync()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        // Clears the layer selection and switches pages before activation, which uses its own busy
        // indicator and pulls from the cloud.
        ClearSceneLayerSelection();
        CurrentPage = ShellPage.Studio;
        SyncShellVisibility();
        await ActivateStudioSessionAsync(ownBusy: true, pullCloud: true).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CreateSession()
    {
        // Needs the session-management permission.
        if (DenyWithout(PermSessionsManage))
        {
            return;
        }

        // With live scripts on, a configured remote library and a valid workspace id, the
        // quick-session flow replaces the steps below.
        if (_remoteLibrary.IsConfigured && UsesLiveScripts
                                        && Guid.TryParse(_remoteLibrary.WorkspaceId, out _))
        {
            await OpenQuickSessionAsync().ConfigureAwait(true);
            return;
        }

        var tempTitle = BuildTemporarySessionTitle();
        if (_remoteLibrary.IsConfigured)
        {
            try
            {
                var remote = await _remoteLibrary
                    .CreateStudioSessionAsync(tempTitle, isPortrait: IsPortraitCanvas)
                    .ConfigureAwait(true);
                // A null result, or any exception other than the session limit, falls through to a
                // local-only card.
                if (remote is not null)
                {
                    var serverTitle = string.IsNullOrWhiteSpace(remote.Title)
                        ? tempTitle
                        : remote.Title.Trim();
                    // The card uses the server's title when it sent one and starts with a draft
                    // status badge.
                    var card = new HomeSessionCardVm(remote.Id, serverTitle, "—", false, remote.IsPortrait)
                    {
                        LastLiveLabel = "—",
                        StatusBadge = "Nháp",
                    };
                    StampSessionOpened(card, remote.LastOpenedUtc ?? remote.UpdatedUtc);
                    MySessions.Insert(0, card);
                    SelectedSession = card;
                    // Marks this card as the new, not-yet-saved session.
                    _unsavedNewSessionId = card.Id;
                    PersistHomeSessionCards();
                    RefreshHomeStats();
                    // Fire-and-forget. The reset switches to the studio page itself.
                    _ = ResetStudioWorkspaceForNewSessionAsync();
                    return;
                }
            }
            catch (SessionLimitReachedException limit)
            {
                await OfferUpgradeForSessionLimitAsync(limit).ConfigureAwait(true);
                return;
            }
            catch
            {
            }
        }

        // The local id is the first 8 of the 32 hex digits of a new Guid, for example "3f2a9c1b".
        var newId = Guid.NewGuid();
        var localCard = new HomeSessionCardVm(
            newId.ToString("N")[..8],
            tempTitle,
            DateTime.Now.ToString("g"),
            false,
            IsPortraitCanvas)
        {
            LastLiveLabel = "—",
        };
        StampSessionOpened(localCard);
        MySessions.Insert(0, localCard);
        SelectedSession = localCard;
        _unsavedNewSessionId = localCard.Id;
        PersistHomeSessionCards();
        RefreshHomeStats();
        _ = ResetStudioWorkspaceForNewSessionAsync();
    }

    /// <summary>
    /// Joins the localized label (or the fallback) with " · " and a "dd/MM HH:mm" timestamp. An
    /// empty label or one starting with '‽' uses the fallback.
    /// </summary>
    private string BuildTemporarySessionTitle()
    {
        var stamp = DateTime.Now.ToString("dd/MM HH:mm");
        var label = _localizer["Home_NewSessionTemp"];
        if (string.IsNullOrWhiteSpace(label) || label.StartsWith('‽'))
        {
            label = "Phiên live";
        }

        return label.Trim() + " · " + stamp;
    }

    private async Task ResetStudioWorkspaceForNewSessionAsync()
    {
        IsBusy = true;
        BusyMessage = "Đang khởi tạo phiên live…";
        // Yielding at Render priority lets the busy overlay paint before the heavy reset starts.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            // A running live stream is stopped before the playlist and scene are torn down.
            if (IsStreaming)
            {
                await StopLiveSafelyAsync("new-session").ConfigureAwait(true);
            }

            // Stops the playlist and drops its session, then clears every avatar, decor, text and
            // path value so nothing from the previous session remains.
            _playlist.Stop();
            _playlistSession = null;

            HasAvatarLoaded = false;
            SetPlayingAvatar(null);
            PlaylistStatusText = "";
            AvatarLibrary.Clear();
            DecorLibrary.Clear();
            PlaylistItems.Clear();
            SelectedAvatar = null;
            SelectedDecor = null;
            SelectedSceneLayer = null;
            BoundCatalogAvatarId = null;
            ClearStudioBoundAvatarInfo();
            AvatarPath = "";
            BackgroundPath = "";
            OverlayImagePath = "";
            DecorText = "";
            _textLayers.Clear();
            ResetSessionHost();
            _activeTextId = "text";
            DecorFrameEnabled = false;
            ShowDecorText = true;
            ShowDecorFrame = false;
            RebuildSceneLayers();
            RefreshAvatarLibraryVisible();
            RefreshDecorLibraryVisible();
            NotifyDeleteCommandsCanExecute();
            // With a live broadcast connection an empty scene is pushed; otherwise only the local
            // preview frame is cleared.
            if (_broadcast.IsConnected)
            {
                await ClearEmptyLiveSceneAsync().ConfigureAwait(true);
            }
            else
            {
                PreviewFrame = null;
            }

            CurrentPage = ShellPage.Studio;
            SyncShellVisibility();
            // ownBusy is false because this method already owns the busy state. pullCloud is false
            // because a new session has nothing to pull.
            await ActivateStudioSessionAsync(ownBusy: false, pullCloud: false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Even after a failure the user lands on the studio page with the error shown.
            LastError = ex.Message;
            CurrentPage = ShellPage.Studio;
            SyncShellVisibility();
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
        }
    }
}
