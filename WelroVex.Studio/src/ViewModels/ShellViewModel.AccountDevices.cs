/*
 * Runs the account and device side of the shell: read-only detail views for products and live
 * scripts, login that works around the server's device limit, a periodic heartbeat, and reactions
 * to plan changes and remote logout. ConnectWithDeviceSlotAsync retries the connect call and, when
 * the device limit is hit, awaits a TaskCompletionSource that the picker modal's confirm or cancel
 * commands resolve. StartDeviceHeartbeat and StopDeviceHeartbeat bracket a session. Each heartbeat
 * feeds ApplyDeviceUsage and ApplyEntitlementVersionAsync, or HandleDeviceRevokedAsync when the
 * server no longer treats this device as active. The revoke flag and the last seen entitlement
 * version are reset at those start and stop points, so each session begins fresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>Vòng đời tài khoản / thiết bị / quyền trên máy (huỷ đăng nhập, heartbeat, giới hạn thiết bị, gói hết hạn).</summary>
public partial class ShellViewModel
{
    private const string AutoReplyMode = "auto";

    /// <summary>
    /// Created on the first StartDeviceHeartbeat and reused after that; StopDeviceHeartbeat only
    /// stops it.
    /// </summary>
    private DispatcherTimer? _deviceHeartbeatTimer;
    /// <summary>
    /// Used as a flag through Interlocked: 0 means the revocation has not been handled yet, 1 means
    /// it has. StartDeviceHeartbeat sets it back to 0.
    /// </summary>
    private int _deviceRevokeHandled;
    /// <summary>
    /// Null until a session reports its first non-empty version. While it is null, the next version
    /// is only recorded and no banner is shown.
    /// </summary>
    private string? _entitlementVersion;
    private string? _entitlementPlan;
    /// <summary>
    /// Stamped when each heartbeat request starts, whether it succeeds or fails. Until the first
    /// heartbeat it holds the default value, so the first window activation always passes the
    /// throttle.
    /// </summary>
    private DateTimeOffset _lastHeartbeatAt;
    private DispatcherTimer? _entitlementNoticeTimer;

    /// <summary>Nhịp heartbeat khi đã đăng nhập; máy bị đăng xuất từ xa dừng live trong khoảng 60 giây.</summary>
    private static readonly TimeSpan DeviceHeartbeatInterval = TimeSpan.FromSeconds(30);

    /// <summary>Khoảng tối thiểu giữa hai heartbeat sớm khi cửa sổ được focus lại.</summary>
    private static readonly TimeSpan ActivationRecheckInterval = TimeSpan.FromSeconds(15);

    /// <summary>Thời gian banner "tài khoản vừa được cập nhật" hiện trước khi tự ẩn.</summary>
    private static readonly TimeSpan EntitlementNoticeDuration = TimeSpan.FromSeconds(10);

    /// <summary>Adds the fact only when it has a value; blank values leave no row.</summary>
    private static void AddFact(List<DetailFact> facts, string label, string? value)
    {
        // Whitespace-only values count as blank, and kept values are trimmed.
        if (!string.IsNullOrWhiteSpace(value))
            facts.Add(new DetailFact(label, value.Trim()));
    }

    // --- xem chi tiết (chỉ đọc) sản phẩm / kịch bản ---

    private void OpenProductDetail(ApiWorkspaceProduct p)
    {
        // Builds sections in a fixed order: info, description, highlights, specs, shipping and
        // FAQ. Every section except info is added only when it has content.
        var info = new List<DetailFact>();
        AddFact(info, "Giá", p.PriceLabel);
        AddFact(info, "Khuyến mãi", p.Promotion);
        AddFact(info, "Phân loại", p.Variants);
        AddFact(info, "Danh mục", p.Category);
        AddFact(info, "SKU", p.Sku);
        AddFact(info, "Mã ngắn", p.ShortCode);
        // The source language comes first, followed by the translation keys. Duplicates are
        // removed case-insensitively before mapping to names. For example, Language "vi" with
        // translations en and ms gives "Tiếng Việt · Tiếng Anh · Tiếng Mã Lai (gốc: Tiếng Việt)".
        var languages = new[] { p.Language }
            .Concat(p.Translations?.Keys ?? Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(LanguageName)
            .ToList();
        // The list always holds at least the source language, so this fact is never blank. The
        // "(gốc: …)" suffix is added only when more than one language is listed.
        AddFact(info, "Ngôn ngữ", string.Join(" · ", languages) + (languages.Count > 1 ? " (gốc: " + LanguageName(p.Language) + ")" : ""));

        var sections = new List<DetailSection> { new DetailSection("Thông tin", info, Array.Empty<string>()) };
        if (!string.IsNullOrWhiteSpace(p.Description))
            sections.Add(new DetailSection("Mô tả", Array.Empty<DetailFact>(), [p.Description.Trim()]));

        // The property pattern matches only a non-null list with at least one entry.
        if (p.SellingPoints is { Count: > 0 } points)
            sections.Add(new DetailSection("Điểm nổi bật", Array.Empty<DetailFact>(), points.Select(s => "• " + s).ToList()));

        // A null attribute map is treated as empty and blank values are dropped. Keys go through
        // AttributeLabel, so an unknown key shows as its raw text.
        var specs = (p.Attributes ?? new Dictionary<string, string>())
            .Where(a => !string.IsNullOrWhiteSpace(a.Value))
            .Select(a => new DetailFact(AttributeLabel(a.Key), a.Value))
            .ToList();
        if (specs.Count > 0)
            sections.Add(new DetailSection("Thông số", specs, Array.Empty<string>()));

        var shipping = new List<DetailFact>();
        AddFact(shipping, "Vận chuyển", p.ShippingInfo);
        AddFact(shipping, "Đổi trả / bảo hành", p.AfterSalesPolicy);
        if (shipping.Count > 0)
            sections.Add(new DetailSection("Giao hàng & đổi trả", shipping, Array.Empty<string>()));

        if (p.Faq is { Count: > 0 } faq)
            sections.Add(new DetailSection($"Câu hỏi thường gặp ({faq.Count})", faq.Select(f => new DetailFact(f.Question, f.Answer)).ToList(), Array.Empty<string>()));

        // At most the first 8 image URLs are shown; a null list gives none.
        DetailView = new DetailViewVm("product", p.Name, "Sản phẩm · chỉ xem", "", (p.ImageUrls ?? Array.Empty<string>()).Take(8).ToList(), sections);
    }

    private async Task OpenScriptDetailAsync(LibraryLiveScriptRowVm row)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so setting DetailView below stays on
            // the dispatcher. The fetch uses no cancellation token, so it cannot be cancelled.
            var script = await _remoteLibrary.GetLiveScriptAsync(row.Id, CancellationToken.None).ConfigureAwait(true);
            var template = ScriptDiagram.TemplateFor(script.Mode, script.PlayOrder);
            var facts = new List<DetailFact>
            {
                new DetailFact("Kiểu kịch bản", template.Title),
                new DetailFact("Ngôn ngữ phiên", LanguageName(script.Language)),
                new DetailFact("Avatar", string.IsNullOrWhiteSpace(script.AvatarName) ? "Chỉ video tải lên" : script.AvatarName),
                new DetailFact("Trả lời comment", script.ReplyMode == "auto" ? "Tự động" : "Nhập tay"),
                new DetailFact("Dùng trong", script.SessionCount > 0 ? $"{script.SessionCount} phiên" : "Chưa dùng trong phiên nào"),
            };
            // Index 3 places the voice after Avatar and before the reply mode.
            if (!string.IsNullOrWhiteSpace(script.Voice))
                facts.Insert(3, new DetailFact("Giọng đọc", script.Voice));

            var sections = new List<DetailSection>
            {
                new DetailSection("Thông tin", facts, Array.Empty<string>()),
                new DetailSection("Kiểu " + template.Title, Array.Empty<DetailFact>(), [template.Description]),
            };

            if (script.Products.Count > 0)
                sections.Add(new DetailSection($"Sản phẩm ({script.Products.Count})", Array.Empty<DetailFact>(), script.Products.Select(p => "• " + p.Name).ToList()));

            // Uploads may be null, in which case they add nothing; clips come first, then uploads.
            var clips = script.Clips.Concat(script.Uploads ?? Array.Empty<RemoteLiveScriptClip>()).ToList();
            if (clips.Count > 0)
            {
                // Clips are grouped by product name, and blank names go to a shared "Video chung"
                // group. Each group lists up to 12 titles, using Kind when a title is blank. For
                // example, 15 clips of one product give "Name (15 video)" followed by 12 names and
                // " …".
                var groups = clips
                    .GroupBy(c => string.IsNullOrWhiteSpace(c.ProductName) ? "Video chung" : c.ProductName)
                    .Select(g => new DetailFact(
                        $"{g.Key} ({g.Count()} video)",
                        string.Join(" · ", g.Select(c => string.IsNullOrWhiteSpace(c.Title) ? c.Kind : c.Title).Take(12)) + (g.Count() > 12 ? " …" : "")))
                    .ToList();
                sections.Add(new DetailSection($"Video ({clips.Count})", groups, Array.Empty<string>()));
            }

            if (script.Lines.Count > 0)
            {
                // Only the first 40 lines are shown, each prefixed with its product name when
                // there is one. For example, 55 lines give 40 entries plus "… và 15 câu nữa".
                var lines = script.Lines.Take(40)
                    .Select(l => (string.IsNullOrWhiteSpace(l.ProductName) ? "" : l.ProductName + ": ") + l.Text);
                var more = script.Lines.Count > 40 ? new[] { $"… và {script.Lines.Count - 40} câu nữa" } : Array.Empty<string>();
                sections.Add(new DetailSection($"Câu thoại ({script.Lines.Count})", Array.Empty<DetailFact>(), lines.Concat(more).ToList()));
            }

            DetailView = new DetailViewVm("script", script.Name, "Kịch bản live · chỉ xem", HomeSessionCardVm.ScriptStyleShortLabel(template.Code), Array.Empty<string>(), sections);
        }
        catch (Exception ex)
        {
            // Any failure, including the fetch, ends up here as a toast, and the current
            // DetailView is left unchanged.
            Notify.Error("Không mở được kịch bản: " + ex.Message, null);
        }
    }

    /// <summary>
    /// The code is trimmed and lower-cased. Null, empty and unknown codes all map to Vietnamese.
    /// </summary>
    static string LanguageName(string? code) => (code ?? "").Trim().ToLowerInvariant() switch
    {
        "en" => "Tiếng Anh",
        "ms" => "Tiếng Mã Lai",
        "fil" => "Tiếng Philippines",
        _ => "Tiếng Việt",
    };

    /// <summary>
    /// Keys are matched exactly and case-sensitively; any other key is returned unchanged as its
    /// own label.
    /// </summary>
    static string AttributeLabel(string key) => key switch
    {
        "flavors" => "Hương vị",
        "pack_spec" => "Quy cách",
        "preparation" => "Cách dùng",
        "serving" => "Khẩu phần",
        "ingredients" => "Thành phần",
        "shelf_life" => "Hạn dùng & bảo quản",
        "combos" => "Combo",
        _ => key,
    };

    // --- giao tiếp RequestDevicePickAsync ---

    /// <summary>Danh sách thiết bị trong pop-up chọn thiết bị cần đăng xuất khi tài khoản đã dùng đủ hạn mức.</summary>
    public ObservableCollection<DeviceRowVm> DevicePickerItems { get; } = new();

    /// <summary>ConnectWithDeviceSlotAsync đang chờ UI chọn thiết bị (null = không có phiên chọn đang mở).</summary>
    private TaskCompletionSource<IReadOnlyList<string>?>? _devicePickTcs;

    /// <summary>
    /// A pick that is still pending is resolved with null, which its awaiting caller treats as a
    /// cancel. RunContinuationsAsynchronously keeps the awaiting login code from running inline
    /// inside the command that calls TrySetResult. Rows are sorted idle devices first (false before
    /// true), then by oldest LastSeenAt.
    /// </summary>
    private Task<IReadOnlyList<string>?> RequestDevicePickAsync(int maxDevices, IReadOnlyList<ApiActiveDevice> devices)
    {
        _devicePickTcs?.TrySetResult(null);
        var tcs = new TaskCompletionSource<IReadOnlyList<string>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _devicePickTcs = tcs;

        // Handlers are removed from the old rows so that discarded rows no longer update the
        // confirm state.
        foreach (var old in DevicePickerItems)
            old.PropertyChanged -= OnDevicePickRowChanged;
        DevicePickerItems.Clear();
        foreach (var d in devices.OrderBy(x => x.IsLive).ThenBy(x => x.LastSeenAt))
        {
            var row = new DeviceRowVm(d);
            row.PropertyChanged += OnDevicePickRowChanged;
            DevicePickerItems.Add(row);
        }

        // After sorting, the first idle row is the one seen longest ago. When every device is
        // live, nothing is preselected and confirm stays disabled.
        var firstIdle = DevicePickerItems.FirstOrDefault(r => !r.IsLive);
        if (firstIdle != null)
            firstIdle.IsChecked = true;

        DevicePickerMessage = $"Gói hiện tại cho phép {maxDevices} thiết bị dùng cùng lúc và đã đủ. " +
                              "Chọn thiết bị cần đăng xuất để tiếp tục đăng nhập trên máy này.";
        UpdateDevicePickerCanConfirm();
        ShowDevicePickerModal = true;
        return tcs.Task;
    }

    void OnDevicePickRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only checkbox changes affect whether confirm is enabled.
        if (e.PropertyName == "IsChecked")
            UpdateDevicePickerCanConfirm();
    }

    /// <summary>
    /// Confirm needs at least one checked row.
    /// </summary>
    void UpdateDevicePickerCanConfirm() => DevicePickerCanConfirm = DevicePickerItems.Any(r => r.IsChecked);

    [RelayCommand]
    private void DevicePickerConfirm()
    {
        // Checked again here, so an empty selection leaves both the modal and the pending task
        // untouched.
        var chosen = DevicePickerItems.Where(r => r.IsChecked).Select(r => r.DeviceId).ToList();
        if (chosen.Count == 0) return;

        ShowDevicePickerModal = false;
        // Clearing the field after resolving means a later cancel cannot complete the same task a
        // second time.
        _devicePickTcs?.TrySetResult(chosen);
        _devicePickTcs = null;
    }

    [RelayCommand]
    private void DevicePickerCancel()
    {
        ShowDevicePickerModal = false;
        _devicePickTcs?.TrySetResult(null);
        _devicePickTcs = null;
    }

    /// <summary>
    /// Makes at most 4 connect attempts. A device-limit error asks the user which devices to revoke
    /// and retries. A live-device error asks for confirmation and retries with Force. Exceptions of
    /// other types propagate to the caller. For example: attempt 0 hits the limit, attempt 1
    /// reports a live device, and attempt 2 succeeds.
    /// </summary>
    async Task<WelroVex.Studio.Services.ApiBackendSession?> ConnectWithDeviceSlotAsync(string email, string password)
    {
        // The machine name goes into the login payload and is added to every revoke list, so an
        // entry under that name is released along with the chosen devices.
        var legacyId = Environment.MachineName;
        var device = new ApiDeviceLogin(
            DeviceIdentity.Name,
            new[] { legacyId },
            false);

        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                return await _apiClient.ConnectAsync(BackendUrl, email, password, DeviceIdentity.Id, "0.2.0-studio", device: device).ConfigureAwait(true);
            }
            catch (ApiSessionLimitException limit)
            {
                var chosen = await RequestDevicePickAsync(limit.MaxDevices, limit.Devices).ConfigureAwait(true);
                if (chosen is null)
                {
                    LoginStatus = $"Đã hủy đăng nhập — tài khoản đang dùng đủ {limit.MaxDevices} thiết bị.";
                    return null;
                }

                // Distinct drops the machine name if the user also picked it. Force goes back to
                // false so that a newly chosen live device needs its own confirmation.
                device = device with { RevokeDeviceIds = chosen.Append(legacyId).Distinct().ToList(), Force = false };
            }
            catch (ApiDeviceLiveException)
            {
                var confirmed = await RequestConfirmAsync(
                    "Thiết bị đang phát live",
                    "Thiết bị bạn chọn đang phát live. Nếu tiếp tục, thiết bị đó sẽ tự dừng live trong khoảng 60 giây và bị đăng xuất.",
                    "Dừng live và đăng xuất", "",
                    primaryIsDanger: true,
                    cancelText: "Quay lại").ConfigureAwait(true);
                if (confirmed != StudioConfirmResult.Primary)
                {
                    LoginStatus = "Đã hủy đăng nhập.";
                    return null;
                }

                // The revoke list from the previous attempt is kept; only Force changes.
                device = device with { Force = true };
            }
        }

        // Reached only after all 4 attempts ended in one of the two handled exceptions.
        LoginStatus = "Không thể giải phóng thiết bị — thử lại sau.";
        return null;
    }

    /// <summary>Có nhãn "X/Y thiết bị" để hiển thị hay không (rỗng khi chưa có dữ liệu).</summary>
    public bool HasDevicesUsage => !string.IsNullOrEmpty(DevicesUsageLabel);

    public bool HasPlanStatusNotice => !string.IsNullOrEmpty(PlanStatusNotice);

    private void ApplyDeviceUsage(int inUse, int max, string planStatus, DateTimeOffset? graceUntil)
    {
        // This device always counts as at least one in use. For example, inUse 0 with max 3 shows
        // "1/3 thiết bị". A max of zero or less gives an empty label, which hides the badge
        // through HasDevicesUsage.
        DevicesUsageLabel = max > 0 ? $"{Math.Max(inUse, 1)}/{max} thiết bị" : "";
        // "grace" shows the local end date when one is given. Statuses other than grace and
        // expired clear the notice.
        PlanStatusNotice = planStatus switch
        {
            "grace" when graceUntil is { } until => $"Gói đã hết hạn — còn giữ quyền lợi đến {until.LocalDateTime:dd/MM/yyyy}. Gia hạn để không bị giới hạn.",
            "grace" => "Gói đã hết hạn — đang trong thời gian ân hạn.",
            "expired" => "Hết dùng thử / gói — nâng cấp Premium để tiếp tục live đầy đủ.",
            _ => "",
        };
    }

    // --- thông tin / cập nhật hạn mức mà không cần đăng nhập lại ---

    public bool HasEntitlementNotice => !string.IsNullOrEmpty(EntitlementNotice);

    /// <summary>Cửa sổ vừa được focus (Alt-Tab về app, hoàn tất thanh toán ở trang web…) →
    /// nạp lại quyền staff và gửi heartbeat sớm (có giới hạn tần suất) để gói mới hiệu lực ngay.</summary>
    public void OnWindowActivated()
    {
        // Staff access is refreshed on every activation. The heartbeat is skipped unless 15
        // seconds have passed since the last attempt.
        RefreshStaffAccessSoon();

        if (!IsAuthenticated || DateTimeOffset.UtcNow - _lastHeartbeatAt < ActivationRecheckInterval) return;

        // Fire-and-forget; SendDeviceHeartbeatAsync catches its own exceptions.
        _ = SendDeviceHeartbeatAsync();
    }

    /// <summary>So sánh phiên bản entitlement server trả về với bản đã thấy: khi đổi ⇒ nạp lại
    /// credit + hiện banner. Lần nạp đầu tiên chỉ ghi nhận phiên bản.</summary>
    async Task ApplyEntitlementVersionAsync(string version, string planCode)
    {
        // An empty version is ignored and leaves the stored version and plan untouched.
        if (string.IsNullOrEmpty(version)) return;
        var previousPlan = _entitlementPlan;
        // Counts as a change only when an earlier version exists and differs by ordinal
        // comparison.
        var changed = _entitlementVersion != null && !string.Equals(_entitlementVersion, version, StringComparison.Ordinal);
        _entitlementVersion = version;
        _entitlementPlan = planCode;
        if (!changed) return;

        try
        {
            // A failed credit refresh is swallowed, so the banner below still appears.
            await RefreshCreditsAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Lỗi mạng tạm — banner vẫn hiện.
        }

        // A missing previous plan ranks 10. For example, free to premium gives 20 > 10, an
        // upgrade, while premium to free shows the generic message.
        var upgraded = PlanRank(planCode) > PlanRank(previousPlan);
        ShowEntitlementNotice(upgraded
            ? "Đã kích hoạt gói " + PlanDisplayName(planCode) + " — giới hạn mới đã được mở."
            : "Tài khoản vừa được cập nhật (gói, credit hoặc dung lượng).");
    }

    void ShowEntitlementNotice(string text)
    {
        EntitlementNotice = text;
        // The timer is created lazily. Stop then Start restarts the 10-second countdown, so a
        // newer notice gets its full display time.
        _entitlementNoticeTimer ??= CreateEntitlementNoticeTimer();
        _entitlementNoticeTimer.Stop();
        _entitlementNoticeTimer.Start();
    }

    DispatcherTimer CreateEntitlementNoticeTimer()
    {
        // Works as a one-shot: the tick stops the timer and clears the banner.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = EntitlementNoticeDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            EntitlementNotice = "";
        };
        return timer;
    }

    /// <summary>
    /// Used only for comparison. Free and unknown plans share the lowest rank.
    /// </summary>
    static int PlanRank(string? plan) => (plan ?? "").ToLowerInvariant() switch
    {
        "premium" => 20,
        "enterprise" => 50,
        "internal-dev" => 90,
        _ => 10,  // free, unknown
    };

    static string PlanDisplayName(string? plan) => (plan ?? "").Trim().ToLowerInvariant() switch
    {
        "premium" => "Premium",
        "enterprise" => "Enterprise",
        "internal-dev" => "Internal",
        _ => "Free",
    };

    // --- heartbeat đa thiết bị: báo "còn sống" + nhận biết bị thay bởi máy khác / bị admin đăng xuất ---

    void StartDeviceHeartbeat()
    {
        // Re-arms revocation handling for the new session.
        Interlocked.Exchange(ref _deviceRevokeHandled, 0);
        if (_deviceHeartbeatTimer == null)
        {
            _deviceHeartbeatTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = DeviceHeartbeatInterval };
            // The Tick handler is attached only when the timer is created, so repeated starts do
            // not stack handlers.
            _deviceHeartbeatTimer.Tick += async (_, _) => await SendDeviceHeartbeatAsync().ConfigureAwait(true);
        }

        _deviceHeartbeatTimer.Start();
        // Sends one heartbeat right away instead of waiting the first 30 seconds.
        _ = SendDeviceHeartbeatAsync();
    }

    void StopDeviceHeartbeat()
    {
        // Clearing the entitlement fields makes the next session's first version silent instead of
        // showing it as a change.
        _deviceHeartbeatTimer?.Stop();
        DevicesUsageLabel = "";
        PlanStatusNotice = "";
        EntitlementNotice = "";
        _entitlementVersion = null;
        _entitlementPlan = null;
    }

    async Task SendDeviceHeartbeatAsync()
    {
        // The token is reloaded from the store on every beat. Missing auth, token or backend URL
        // skips the beat without stamping the time.
        var token = _authStore.Load().AccessToken;
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(BackendUrl)) return;

        // Stamped before the request, so a failed attempt still throttles OnWindowActivated.
        _lastHeartbeatAt = DateTimeOffset.UtcNow;

        try
        {
            var result = await _apiClient.HeartbeatAsync(BackendUrl, token, IsStreaming, DeviceIdentity.Name).ConfigureAwait(true);
            // Usage and plan notices are applied even when the status is not active.
            ApplyDeviceUsage(result.DevicesInUse, result.MaxDevices, result.PlanStatus, result.GraceUntil);
            // Cập nhật thông báo gia hạn gói sau khi đã có trạng thái gói mới.
            RefreshRenewalNoticeAsync(false);

            // Any status other than "active" counts as revocation. A missing reason becomes
            // "revoked", which gets the generic message.
            if (result.Status != "active")
            {
                await HandleDeviceRevokedAsync(result.Reason ?? "revoked").ConfigureAwait(true);
                return;
            }

            // Entitlement changes are checked only for an active device.
            await ApplyEntitlementVersionAsync(result.EntitlementVersion, result.PlanCode).ConfigureAwait(true);
        }
        catch (ApiSessionRevokedException rv)
        {
            // A revocation reported as an exception takes the same path as a non-active status.
            await HandleDeviceRevokedAsync(rv.Reason).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Lỗi mạng tạm thời — heartbeat sau sẽ thử lại.
        }
    }

    async Task HandleDeviceRevokedAsync(string? reason)
    {
        // Exchange returns the previous value, so only the first caller continues. The timer, the
        // activation heartbeat and the device list can all detect the same revocation.
        if (Interlocked.Exchange(ref _deviceRevokeHandled, 1) == 1) return;

        StopDeviceHeartbeat();
        // Live is stopped before logout, and any failure doing so is ignored so that logout still
        // happens.
        if (IsStreaming)
        {
            try { await StopLiveCoreAsync("device-revoked").ConfigureAwait(true); }
            catch (Exception) { }
        }

        // Reasons are matched exactly; "plan_limit" and "device_limit" share one message, and any
        // other reason gets the generic text.
        var message = reason switch
        {
            "replaced_by_login" => "Tài khoản vừa được đăng nhập trên thiết bị khác và đã đăng xuất thiết bị này.",
            "plan_limit" or "device_limit" => "Gói hiện tại không còn đủ số thiết bị cho máy này nên đã đăng xuất.",
            "revoked_by_admin" => "Quản trị viên đã đăng xuất thiết bị này.",
            "revoked_by_user" => "Thiết bị này đã được đăng xuất từ một thiết bị khác.",
            _ => "Phiên đăng nhập trên thiết bị này đã kết thúc.",
        };
        Logout();
        LoginStatus = message;
        // The dialog result is not read; either button only closes it.
        await RequestConfirmAsync("Đã đăng xuất", message, "Đăng nhập lại", "", cancelText: "Đóng").ConfigureAwait(true);
    }

    // --- danh sách thiết bị của tài khoản ---

    public ObservableCollection<DeviceRowVm> MyDevices { get; } = new();

    [RelayCommand]
    private async Task RefreshMyDevicesAsync()
    {
        var token = _authStore.Load().AccessToken;
        // Without auth or a token, the list is cleared instead of kept from an earlier session.
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(token))
        {
            MyDevices.Clear();
            MyDevicesStatus = "Đăng nhập để xem thiết bị.";
            return;
        }

        try
        {
            MyDevicesStatus = "Đang tải…";
            var result = await _apiClient.ListDevicesAsync(BackendUrl, token).ConfigureAwait(true);
            MyDevices.Clear();
            // The current device is listed first, then the others by most recent LastSeenAt.
            foreach (var d in result.Devices.OrderByDescending(x => x.IsCurrent).ThenByDescending(x => x.LastSeenAt))
                MyDevices.Add(new DeviceRowVm(d));
            MyDevicesStatus = $"Đang dùng {result.Devices.Count}/{result.MaxDevices} thiết bị cùng lúc.";
            // Passing no grace date means a "grace" status here shows the undated message until
            // the next heartbeat supplies the date.
            ApplyDeviceUsage(result.Devices.Count, result.MaxDevices, result.PlanStatus, null);
        }
        catch (ApiSessionRevokedException rv)
        {
            await HandleDeviceRevokedAsync(rv.Reason).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Other errors show their message as the status text and leave the list as it was.
            MyDevicesStatus = ex.Message;
        }
    }
}
