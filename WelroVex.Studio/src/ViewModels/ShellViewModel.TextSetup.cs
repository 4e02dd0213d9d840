/*
 * Backs the shell's device and admin panels, the about and diagnostics commands, a debug
 * comment-script replay and the text-layer setup editor. Each command that calls the backend first
 * loads the access token from the auth store and stops quietly when it is missing, and destructive
 * actions ask for confirmation before the API call and reload their list afterwards. Text setup
 * keeps font size code, fit mode and sticker attachment in step, with `_loadingRuleEditor` and
 * `_suppressFontSizeCodeSync` guarding property setters while values are written programmatically.
 * Sticker attachment works through layer rules that share a group id.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.Settings;
using WelroVex.Studio.Diagnostics;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Services;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // ----- Điều khiển thiết bị (A-3) -----

    [RelayCommand]
    private async Task RevokeMyDeviceAsync(DeviceRowVm row)
    {
        // A null row or the device running this app is ignored, so the user cannot sign out their
        // own session from this list.
        if (row is null || row.IsCurrent) return;
        // The token is read from the store on every call rather than cached, and a blank token
        // ends the command without any message.
        var auth = _authStore.Load();
        var token = auth.AccessToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        var name = row.Name;
        // A live device gets a different warning, because the backend is told it is live and it
        // stops streaming before signing out.
        var msg = row.IsLive
            ? $"“{name}” đang phát live. Thiết bị sẽ tự dừng live trong khoảng 60 giây rồi đăng xuất."
            : $"Đăng xuất “{name}”? Thiết bị đó sẽ phải đăng nhập lại.";
        // Only the primary choice continues; cancelling or closing the dialog leaves the device
        // signed in.
        if (await RequestConfirmAsync("Đăng xuất thiết bị", msg, "Đăng xuất", "Hủy", primaryIsDanger: true)
            != StudioConfirmResult.Primary) return;
        // On failure the error text goes to MyDevicesStatus and the list is not refreshed, so the
        // row stays as it was.
        try { await _apiClient.RevokeDeviceAsync(BackendUrl, token, row.DeviceId, row.IsLive); }
        catch (Exception ex) { MyDevicesStatus = ex.Message; return; }
        // Reloading after success makes the revoked device drop out of the list.
        await RefreshMyDevicesAsync();
    }

    // ----- Admin: Enterprise workspaces -----

    public bool IsBillingAdmin =>
        _authRoles.Contains("admin", StringComparer.Ordinal)
        || _authPermissions.Contains("admin.billing.write", StringComparer.Ordinal);

    public ObservableCollection<ApiAdminWorkspace> AdminWorkspaces { get; } = new();

    public ObservableCollection<DeviceRowVm> AdminWorkspaceDevices { get; } = new();

    public bool HasSelectedAdminWorkspace => SelectedAdminWorkspace is not null;

    [RelayCommand]
    private async Task AdminSearchWorkspacesAsync()
    {
        // The search needs both a billing-admin role or permission and a token; otherwise it
        // returns without touching the list or status.
        var token = _authStore.Load().AccessToken;
        if (!IsBillingAdmin || string.IsNullOrWhiteSpace(token)) return;
        try
        {
            // The status is set before the await so the panel shows progress while the request
            // runs.
            AdminStatus = "Đang tìm…";
            var rows = await _apiClient.AdminSearchWorkspacesAsync(BackendUrl, token, AdminWorkspaceQuery);
            // The list is cleared only after the request succeeds, so a failed search keeps the
            // previous results visible.
            AdminWorkspaces.Clear();
            foreach (var w in rows) AdminWorkspaces.Add(w);
            // An empty result shows a not-found message; any results clear the status.
            AdminStatus = rows.Count == 0 ? "Không tìm thấy workspace." : "";
        }
        catch (Exception ex)
        {
            AdminStatus = ex.Message;
        }
    }

    [RelayCommand]
    private async Task AdminSaveLimitsAsync()
    {
        // The selected workspace is captured once, so a selection change during the awaits below
        // does not redirect the save.
        var ws = SelectedAdminWorkspace;
        var token = _authStore.Load().AccessToken;
        if (ws is null || string.IsNullOrWhiteSpace(token)) return;

        // Max devices is required: " 5 " parses to 5, while "0", "-1" or "abc" stop the save with
        // a message.
        if (!int.TryParse(AdminMaxDevices.Trim(), out var maxDev) || maxDev < 1)
        {
            AdminStatus = "Số thiết bị phải là số nguyên ≥ 1.";
            return;
        }

        // Storage stays null when its field is blank; a filled field must be a non-negative
        // number.
        long? storage = null;
        if (!string.IsNullOrWhiteSpace(AdminStorageGb))
        {
            // A comma is turned into a dot and parsed with the invariant culture, so "1,5" and
            // "1.5" both give 1.5.
            if (!double.TryParse(AdminStorageGb.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var gb) || gb < 0)
            {
                AdminStatus = "Dung lượng (GB) không hợp lệ.";
                return;
            }
            // Gigabytes become bytes with 1024³, truncated by the cast: 1.5 gives 1610612736.
            storage = (long)(gb * 1024d * 1024 * 1024);
        }

        // Monthly credits also stay null when blank; a filled value must be a whole number of zero
        // or more.
        int? monthly = null;
        if (!string.IsNullOrWhiteSpace(AdminMonthlyCredits))
        {
            if (!int.TryParse(AdminMonthlyCredits.Trim(), out var mc) || mc < 0)
            {
                AdminStatus = "Credit/tháng không hợp lệ.";
                return;
            }
            monthly = mc;
        }

        // A picked day becomes 23:59:59 of that day, carrying the local UTC offset for that date,
        // so the contract runs to the end of the chosen day.
        DateTimeOffset? contractEnd = AdminContractEnd is { } d
            ? new DateTimeOffset(d.Date.AddDays(1).AddSeconds(-1),
                TimeZoneInfo.Local.GetUtcOffset(d))
            : null;

        try
        {
            // Note and reason are trimmed and sent as null when blank.
            await _apiClient.AdminSetWorkspaceLimitsAsync(BackendUrl, token, ws.WorkspaceId,
                new ApiSetWorkspaceLimits(maxDev, storage, monthly,
                    null, null,
                    contractEnd,
                    string.IsNullOrWhiteSpace(AdminNote) ? null : AdminNote.Trim(),
                    string.IsNullOrWhiteSpace(AdminReason) ? null : AdminReason.Trim()));
            AdminStatus = "Đã lưu giới hạn Enterprise.";
            // The search is rerun with the current query, and the workspace is reselected by id
            // from the fresh list; it ends up null if the query no longer matches it.
            await AdminSearchWorkspacesAsync();
            SelectedAdminWorkspace = AdminWorkspaces.FirstOrDefault(w => w.WorkspaceId == ws.WorkspaceId);
        }
        catch (Exception ex)
        {
            // The backend code REASON_REQUIRED is turned into a prompt for a reason when limits
            // are lowered; other errors show their raw message.
            AdminStatus = ex.Message == "REASON_REQUIRED"
                ? "Đang giảm giới hạn — cần nhập lý do."
                : ex.Message;
        }
    }

    [RelayCommand]
    private async Task AdminRevokeDeviceAsync(DeviceRowVm row)
    {
        var ws = SelectedAdminWorkspace;
        var token = _authStore.Load().AccessToken;
        // All three of row, selected workspace and token must be present before the confirmation
        // is shown.
        if (row is null || ws is null || string.IsNullOrWhiteSpace(token)) return;
        // The prompt names the owner's email and adds the live-stop warning only for a live
        // device.
        var confirm = await RequestConfirmAsync("Đăng xuất thiết bị",
            $"Đăng xuất “{row.Name}” của {ws.OwnerEmail}?"
            + (row.IsLive ? " Thiết bị đang live sẽ dừng sau ~60 giây." : ""),
            "Đăng xuất", "Hủy", primaryIsDanger: true);
        if (confirm != StudioConfirmResult.Primary) return;
        try
        {
            await _apiClient.AdminRevokeWorkspaceDeviceAsync(BackendUrl, token, ws.WorkspaceId, row.DeviceId, row.IsLive);
            // The selected workspace is reloaded so its device list reflects the revocation.
            await LoadAdminWorkspaceAsync(ws);
        }
        catch (Exception ex)
        {
            AdminStatus = ex.Message;
        }
    }

    private void StartCommentScriptIfEnabled()
    {
        // The script path comes from an environment variable; with no variable, no file, or a
        // script already started, nothing happens.
        var path = Environment.GetEnvironmentVariable("WELROVEX_DIAG_COMMENT_SCRIPT");
        if (_commentScriptStarted || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // The flag is set before reading, so later calls never start a second run.
        _commentScriptStarted = true;
        // Each usable line has the form "delay|author|text"; blank lines and lines starting with
        // '#' are skipped, Split with a limit of 3 keeps any further '|' inside the text, and
        // lines whose delay is not an invariant-culture number are dropped. Example:
        // "2.5|viewer|how much?" gives (2.5, "viewer", "how much?").
        var steps = File.ReadAllLines(path)
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#'))
            .Select(l => l.Split('|', 3))
            .Where(p => p.Length == 3 && double.TryParse(p[0],
                System.Globalization.CultureInfo.InvariantCulture, out _))
            .Select(p => (delay: double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                          author: p[1].Trim(), text: p[2].Trim()))
            .ToList();

        // The run is not awaited, so the caller returns at once.
        _ = RunCommentScriptAsync(steps);
    }

    /// <summary>
    /// Replays scripted comments against the running playlist while a side task logs what plays.
    /// Each step's delay counts from the previous step, not from the start.
    /// </summary>
    private async Task RunCommentScriptAsync(
        System.Collections.Generic.List<(double delay, string author, string text)> steps)
    {
        // Quan sát song song (phục vụ debug)
        var watching = true;
        // The watcher polls a runtime snapshot every 200 ms and logs a value only when it changes;
        // the `watching` local is captured, so setting it false ends the loop within one poll.
        var watch = Task.Run(async () =>
        {
            string? lastClip = null, lastVoice = null, lastActivity = null, lastQueue = null;
            while (watching)
            {
                try
                {
                    var r = _runtime.Snapshot();
                    // The clip key joins activity and file name, using "-" when there is no
                    // current path.
                    var clip = $"{r.Activity}/{System.IO.Path.GetFileName(r.CurrentPath ?? "-")}";
                    if (clip != lastClip) { LogPreview($"clip={clip}"); lastClip = clip; }
                    var voi = r.CurrentVoiceName ?? "";
                    if (voi != lastVoice) { LogPreview($"voice={voi}"); lastVoice = voi; }
                    // Activity changes are tracked but not logged on their own; they show up
                    // through the clip key.
                    if (r.Activity != lastActivity) { lastActivity = r.Activity; }
                    // Only the first eight queue entries are compared and logged.
                    var q = string.Join(", ", r.Queue.Take(8));
                    if (q != lastQueue) { LogPreview($"queue=[{q}]"); lastQueue = q; }
                }
                catch { }
                // The delay also runs after a swallowed snapshot error, so a failing snapshot does
                // not spin the loop.
                await Task.Delay(200);
            }
        });

        // Chờ vòng phát khởi động
        for (var i = 0; i < 120 && !_playlist.IsRunning; i++)
            await Task.Delay(500);
        // The wait before this log lasts at most 120 × 500 ms, about 60 seconds; the log records
        // whether the playlist actually started.
        LogPreview($"script BEGIN steps={steps.Count} running={_playlist.IsRunning} " +
                   $"products={SessionProducts.Count} paused={IsHostPaused}");

        var n = 0;
        foreach (var (delay, author, text) in steps)
        {
            // A delay of 0 sends the step right after the previous one.
            await Task.Delay(TimeSpan.FromSeconds(delay));
            n++;

            // BƯỚC 1 — nền: đến dòng thoại (comments nền T2) là bỏ pause ngay.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Each scripted comment is recorded as not real, on the UI thread.
                RecordLiveComment(author, text, isReal: false);

                // Nếu là câu hỏi giá, cho nền một khe hở rồi chèn yes_price
                // sát ngay sau dòng thoại — trước khi FlushQuestion xử lý.
                if (IsPriceQuestion(text))
                    _ = Task.Run(async () =>
                    {
                        // nền T2 còn khoảng 1-2s mới đến dòng thoại — chờ lọt đó
                        await Task.Delay(1800);
                        // The insert runs on the dispatcher and only while the playlist runs with
                        // more than one item left.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (_playlist.IsRunning && _playlist.Remaining > 1)
                                _playlist.InsertNext(recordToHistory: false);
                        });
                        // This line is logged whether or not the insert above happened.
                        LogPreview("priceQ: chèn yes_price giữa nền");
                    });

                // BƯỚC 2 — câu NÀY: đúng phương án F của _chatTestPump lúc chat test.
                _pendingInserts++;
                // `_pendingInserts` is raised on the UI thread before the background flush and
                // lowered after it, never below zero.
                _ = Task.Run(async () =>
                {
                    await FlushCommentsAsync(default);          // bấu vào pause sẵn có (nền T2)
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (_pendingInserts > 0) _pendingInserts--;
                        // The dispatch is started without awaiting, so the next script step does
                        // not wait for it.
                        _ = _chatTestDispatchInserts(default);   // kêu Gemini + gắn TTS + xếp queue
                    });
                });
            });
        }

        // The 30-second tail gives the last inserted reply time to play before the watcher stops.
        await Task.Delay(TimeSpan.FromSeconds(30));   // để phát đến câu cuối
        watching = false;
        // Awaiting the watcher makes "script END" the last log line.
        await watch;
        LogPreview("script END");
    }

    // ----- Giới thiệu & chẩn đoán + gỡ lỗi -----

    private void RefreshAboutDiagnosticsLabels()
    {
        // All six labels are looked up again, so calling this after a language change updates
        // them.
        AboutSectionLabel = _localizer["Shell_AboutSection"];
        DiagnosticsSectionLabel = _localizer["Shell_DiagnosticsSection"];
        LegalAttributionText = _localizer["Shell_LegalAttribution"];
        OpenNoticeLabel = _localizer["Shell_OpenNotice"];
        OpenLogsLabel = _localizer["Shell_OpenLogs"];
        ExportDiagnosticsLabel = _localizer["Shell_ExportDiagnostics"];
        // Nhãn phiên bản: InformationalVersion (bỏ phần sau '+') → nhãn "vX.Y.Z".
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // An informational version such as "1.2.3+abc" keeps only "1.2.3".
        var informational = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        string raw;
        if (string.IsNullOrWhiteSpace(informational))
        {
            var v = asm.GetName().Version;
            // Without an informational version the assembly version's first three parts are used,
            // or "1.0.0" when there is none.
            raw = v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
        else
        {
            raw = informational.Split('+', StringSplitOptions.TrimEntries)[0];
        }

        // The "v" is added only when missing, so "v1.2.3" does not become "vv1.2.3".
        StudioVersionText = raw.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? raw : "v" + raw;
    }

    [RelayCommand]
    private void OpenNoticeFile()
    {
        var path = ResolveNoticePath();
        // Both a null path and a file that has vanished since resolving show the missing-notice
        // message.
        if (path is null || !File.Exists(path))
        {
            DiagnosticsStatusText = _localizer["Shell_NoticeMissing"];
            return;
        }

        try
        {
            // Shell execute opens the file with its associated program, and the path shown on
            // success lets the user see which copy opened.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            DiagnosticsStatusText = path;
        }
        catch (Exception ex)
        {
            DiagnosticsStatusText = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            // The folders are created first so opening the logs folder works on a fresh install.
            CaldazaPaths.EnsureDirs();
            Process.Start(new ProcessStartInfo(CaldazaPaths.LogsDir) { UseShellExecute = true });
            DiagnosticsStatusText = CaldazaPaths.LogsDir;
        }
        catch (Exception ex)
        {
            DiagnosticsStatusText = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportDiagnosticsAsync()
    {
        // The working message shows until the export finishes.
        DiagnosticsStatusText = _localizer["Shell_ExportDiagnosticsWorking"];
        var exporter = new DiagnosticsExporter(_broadcast, _runtime);
        var (ok, message) = await exporter.ExportSupportZipAsync();
        // On success the message is used as the zip path inside the localized text; on failure it
        // is shown as is.
        DiagnosticsStatusText = ok
            ? string.Format(_localizer["Shell_ExportDiagnosticsDoneFmt"], message)
            : message;
        if (ok)
        {
            try
            {
                // The folder holding the zip is opened; any error here is swallowed because the
                // export has already succeeded.
                var folder = Path.GetDirectoryName(message);
                if (!string.IsNullOrEmpty(folder))
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private static string? ResolveNoticePath()
    {
        var baseDir = AppContext.BaseDirectory;
        // Candidates are tried in order: Legal/NOTICE beside the app, NOTICE beside the app, then
        // NOTICE six and five folders above it. The first that exists wins, and null means none
        // was found.
        foreach (var candidate in new[]
                 {
                     Path.Combine(baseDir, "Legal", "NOTICE"),
                     Path.Combine(baseDir, "NOTICE"),
                     Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "..", "NOTICE")),
                     Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "NOTICE")),
                 })
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    // --- Text setup — tabs + cỡ chữ thông minh ---

    /// <summary>'Mẹo' ở cuối chỉ hiện cho image chung không lip sync — tab-filter.</summary>
    public bool ShowRulesSection
    {
        get
        {
            // True only for a decor layer while the general image tab is active.
            var l = SelectedSceneLayer;
            return l is not null && l.IsDecor && ImageSetupTabIsGeneral;
        }
    }

    [RelayCommand]
    private void SelectTextSetupTab(string? tab) =>
        TextSetupTab = tab switch
        {
            "dynamic" when DecorTextIsDynamic => "dynamic",
            "sticker" => "sticker",
            "anim" => "anim",
            _ => "general",
        };

    /// <summary>The text fit mode of a box that keeps its size (auto font size); the other mode is "auto".</summary>
    private const string FitModeBox = "box";

    // --- Text fit mode + box align ---

    public IReadOnlyList<LayerOption> TextFitModeOptions { get; } = new LayerOption[]
    {
        new("auto", "Tự động"),
        new(FitModeBox, "Khung cố định"),
    };
    /// <summary>
    /// Any mode other than "box", including null, counts as auto.
    /// </summary>
    public bool DecorTextFitIsAuto => DecorTextFitMode != FitModeBox;
    public bool DecorTextFitIsBox => DecorTextFitMode == FitModeBox;
    /// <summary>
    /// Vertical alignment matters only in box mode, where the text sits inside a fixed frame.
    /// </summary>
    public bool DecorTextVAlignEnabled => DecorTextFitIsBox;

    // --- Font size ---

    private void SyncDecorTextFontSizeCodeFromState()
    {
        // In auto mode the code is "auto". A non-positive size falls back to "42".
        var code = DecorTextFontSizeAuto
            ? "auto"
            : DecorTextFontSize > 0 ? DecorTextFontSize.ToString() : "42";
        // Writing the same code again is skipped; the suppress flag stops the property's change
        // hook from applying the code back onto the state.
        if (string.Equals(_decorTextFontSizeCode, code, StringComparison.Ordinal)) return;
        _suppressFontSizeCodeSync = true;
        try { DecorTextFontSizeCode = code; }
        finally { _suppressFontSizeCodeSync = false; }
    }

    private void ApplyDecorTextFontSizeCode(string code)
    {
        // Null becomes an empty string, which fails the number parse below and is ignored.
        code = (code ?? "").Trim();
        // The auto code forces box fit mode. It raises the size to 96 when it is below
        // 12, so fitting starts from a large size.
        if (string.Equals(code, "auto", StringComparison.OrdinalIgnoreCase))
        {
            DecorTextFontSizeAuto = true;
            if (DecorTextFitMode != FitModeBox)
                DecorTextFitMode = FitModeBox;          // Auto ⇒ khung autofit
            if (DecorTextFontSize < 12)
                DecorTextFontSize = 96;
            SaveActiveTextFromEditor();
            PersistSceneLayout();
            ScheduleDecorTextRefresh(60);
            return;
        }
        // Non-numeric codes and sizes below 12 are ignored without changing
        // state.
        if (!int.TryParse(code, out var px) || px < 12) return;
        // The size is added to the options first so the dropdown can show a size that was typed
        // in.
        EnsureTextFontSizeOption(px);
        DecorTextFontSizeAuto = false;
        DecorTextFontSize = px;
        // Every accepted change is saved to the active text, persisted to the layout, and redrawn
        // after a 60 ms delay.
        SaveActiveTextFromEditor();
        PersistSceneLayout();
        ScheduleDecorTextRefresh(60);
    }

    // --- Fit-font-to-box ---

    private (int size, double w, double h) FitTextFontToBox(
        string text, int fontSize, string font, double boxW, double boxH, int outline)
    {
        // Lines are measured separately; padding is twice the outline plus 4, so outline 3 gives
        // 10 and a negative outline gives 4.
        var lines = text.Split('\n');
        var pad = Math.Max(0, outline) * 2 + 4;
        double W(int s) => MeasureText(lines, s, font, 1) + pad;
        // Height uses the generator's line-height factor, so it matches how the rendered image
        // spaces lines.
        double H(int s) => (MeasureText(lines, s, font, FileTextImageGenerator.LineHeightFactor) - 1) + pad;

        // The start size is clamped between 12 and 200. Fitting
        // can only shrink it, never grow it.
        var size = Math.Clamp(fontSize, 12, 200);
        // When the start size already fits, it is returned unchanged even if the box has room for
        // more.
        var w = W(size);
        var h = H(size);
        if (w > boxW || h > boxH)
        {
            // The proportional shrink is a first guess, and the loop then steps down one pixel
            // until both sides fit. For example, size 100 with width 500 in a 400-wide box gives
            // 0.8 and so 80. The result may still overflow if the floor 12 is
            // reached.
            var shrink = Math.Min(boxW / Math.Max(1, w), boxH / Math.Max(1, h));
            // The guess is clamped between 12 and the current size, so rounding can never make it
            // grow.
            size = Math.Clamp((int)Math.Floor(size * shrink), 12, size);
            while (size > 12 && (W(size) > boxW || H(size) > boxH)) size--;
            // Sizes are measured again so the returned width and height belong to the final size.
            w = W(size);
            h = H(size);
        }

        return (size, w, h);
    }

    /// <summary>Gốc chữ trong khung — khớp pixel-với-pixel PreviewText2D_BoxAligned.</summary>
    private static (double x, double y) BoxTextOrigin(double boxX, double boxY, double boxW, double boxH,
        double w, double h, string align, string valign = "center") =>
        (align switch
        {
            "left" => boxX,
            "right" => boxX + boxW - w,
            _ => boxX + (boxW - w) / 2                  // center + anything else
        }, valign switch
        {
            "top" => boxY,
            "bottom" => boxY + boxH - h,
            _ => boxY + (boxH - h) / 2                  // center + anything else
        });


    /// <summary><paramref name="tag"/> của nhóm chữ → cặp màu chip/chữ để dòng
    /// gắn sticker cùng một tag cùng màu với khối preview nhóm. Tag rỗng → cặp
    /// null (chip giữ màu trung tính dự phòng). Chỉ số màu lấy ổn định từ tag
    /// (FNV-1a) — cùng tag luôn cùng màu giữa các lần liệt kê/phiên.</summary>
    private static (Brush? chip, Brush? text) GroupTagBrushes(string? tag)
    {
        // A blank tag gives no brushes, so the chip keeps its neutral fallback colour.
        if (string.IsNullOrWhiteSpace(tag))
            return (null, null);
        unchecked
        {
            // This is 32-bit FNV-1a; unchecked lets the multiply wrap, and each UTF-16 char is
            // mixed in.
            uint hash = 2166136261;
            foreach (var ch in tag)
            {
                hash ^= ch;
                hash *= 16777619;
            }

            // The remainder picks one of eight palette slots, 0 to 7.
            var index = (int)(hash % 8);
            var app = System.Windows.Application.Current;
            // A missing slot brush falls back to the lipsync tag brush, and with no application
            // both stay null.
            var chip = app?.TryFindResource($"Brush.GroupTag.{index}") as Brush
                       ?? app?.TryFindResource("Brush.Script.Lipsync.Tag") as Brush;
            var text = app?.TryFindResource($"Brush.GroupTag.{index}.Text") as Brush
                       ?? app?.TryFindResource("Brush.Script.Lipsync.TagText") as Brush;
            return (chip, text);
        }
    }

    /// <summary>Các lựa chọn sticker cho dropdown gắn ở tab Sticker.</summary>
    public ObservableCollection<StickerAttachOption> StickerAttachOptions { get; } = new();

    public string StickerAttachHint =>
        string.IsNullOrEmpty(TextAttachedStickerKey)
            ? "Chưa gắn. Chọn ảnh / sticker để chữ đi cùng nó khi kéo. Điều kiện hiện ở tab Text động."
            : "Kéo sticker hoặc chữ → cả hai dời cùng nhau (giữ gần). Điều kiện hiện ở tab Text động.";

    /// <summary>
    /// Only decor layers holding a non-video, non-background media item can be stickers.
    /// </summary>
    private static bool IsStickerCandidate(SceneLayerVm l) =>
        l.IsDecor && l.Media is { } m && !m.IsVideo && !m.IsBackground;

    /// <summary>Tag hiệu lực của một item: dùng Tag gõ tay nếu có, không thì
    /// tag tự sinh image_N chưa dùng. Lưu tag tự sinh vào rule để nó ổn
    /// định giữa các lần liệt kê (tránh chip nhảy số mỗi lần mở combo).</summary>
    private string TagOf(string key)
    {
        // A hand-typed tag always wins over a generated one.
        var rule = EnsureRule(key);
        if (!string.IsNullOrWhiteSpace(rule.Tag)) return rule.Tag;
        // Tags already in use are compared ignoring case, so "Image_1" also blocks "image_1".
        var used = LayerRules.Select(r => r.Tag).Where(t => !string.IsNullOrWhiteSpace(t))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var n = 1;
        while (used.Contains("image_" + n)) n++;
        // The tag is stored on the rule so it stays the same in later listings.
        rule.Tag = "image_" + n;
        return rule.Tag;
    }

    private static string ShortName(string name) =>
        name.Length > 14 ? name[..14] + "..." : name;

    /// <summary>Set while the layer rule editor is filled from the selected layer, so the change hooks write nothing back.</summary>
    private bool _loadingRuleEditor;

    /// <summary>
    /// Rebuilds the sticker dropdown for the selected text layer and shows the sticker its group is
    /// attached to.
    /// </summary>
    private void RefreshStickerAttachOptions()
    {
        var l = SelectedSceneLayer;
        if (l is null || !l.IsText) return;   // chỉ áp dụng khi đang chọn lớp chữ
        // The flag keeps the change hook from treating the programmatic selection below as a user
        // choice.
        _loadingRuleEditor = true;
        try
        {
            StickerAttachOptions.Clear();
            // The first option has an empty key and means detached.
            StickerAttachOptions.Add(new StickerAttachOption("", "Không gắn", "Không gắn sticker", "", null, null));
            foreach (var c in SceneLayers.Where(IsStickerCandidate))
            {
                // The file name without extension is preferred as the label, falling back to the
                // layer's display name.
                var raw = Path.GetFileNameWithoutExtension(c.Media.LocalPath ?? "");
                var label = raw is { Length: > 0 } ? raw : c.DisplayName;
                // Listing can create and store tags for stickers that have none yet.
                var tag = TagOf(c.Key);
                var (chip, text) = GroupTagBrushes(tag);
                StickerAttachOptions.Add(new StickerAttachOption(
                    c.Key, ShortName(label), label, tag, chip, text));
            }

            // A text with no group, or a group without a sticker, shows the empty option.
            TextAttachedStickerKey = StickerKeyOfGroup(GroupOf(l.Key)) ?? "";
        }
        finally
        {
            _loadingRuleEditor = false;
        }

        // The hint depends on the attached key and is refreshed once the flag is cleared.
        OnPropertyChanged(nameof(StickerAttachHint));
    }

    private string? StickerKeyOfGroup(LayerGroupDocument? g) =>
        g is null ? null
            : LayerRules.Where(r => r.GroupId == g.Id).Select(r => r.Key)
                .FirstOrDefault(k =>
                {
                    var x = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, k, StringComparison.OrdinalIgnoreCase));
                    return x is not null && IsStickerCandidate(x);
                });

    /// <summary>Sticker của nhóm bị xóa khỏi thư viện.</summary>
    private bool StickerOfGroupGone(LayerGroupDocument g) =>
        SceneLayers.Count > 0 && LayerRules.Any(r =>
            r.GroupId == g.Id && !string.IsNullOrWhiteSpace(r.Tag)
            && SceneLayers.All(l => !string.Equals(l.Key, r.Key, StringComparison.OrdinalIgnoreCase)));

    private async Task ConfirmDetachStickerAsync(SceneLayerVm text, string previousKey)
    {
        // The dropdown is put back to the old key first, so it shows the current state while the
        // dialog is open.
        _loadingRuleEditor = true;
        try { TextAttachedStickerKey = previousKey; }   // giữ UI cũ tới khi user xác nhận
        finally { _loadingRuleEditor = false; }
        var name = text.GroupName ?? "sticker";
        var confirm = await RequestConfirmAsync(
            "Bỏ gắn sticker?",
            $"Chữ sẽ không còn đi cùng “{name}”. Bạn vẫn có thể gắn lại ở tab Gắn sticker.",
            "Bỏ gắn", "Hủy", primaryIsDanger: false);
        // The detach is dropped on cancel and also when the selection moved to another layer while
        // the dialog was open.
        if (confirm != StudioConfirmResult.Primary ||
            SelectedSceneLayer != text)
            return;
        _loadingRuleEditor = true;
        // The key is cleared under the flag so the hook does not start a second detach.
        try { TextAttachedStickerKey = ""; }            // chip hiển thị đồng bộ ngay
        finally { _loadingRuleEditor = false; }
        ApplyTextAttachedSticker(text, "");
    }

    private void ApplyTextAttachedSticker(SceneLayerVm text, string value)
    {
        var rule = EnsureRule(text.Key);
        // An empty value detaches the text by clearing its group.
        if (string.IsNullOrEmpty(value))
        {
            rule.GroupId = null;        // bỏ gắn = chữ tự do
        }
        else
        {
            var stickerRule = EnsureRule(value);
            // The sticker's existing group is reused when it still exists; otherwise a new group
            // is made.
            var g = stickerRule.GroupId is { } gid
                ? LayerGroups.FirstOrDefault(x => x.Id == gid)
                : null;
            if (g is null)
            {
                // The new id is "g" plus 8 hex chars, and the group name is the sticker's tag so
                // chips and group blocks show the same label.
                g = new LayerGroupDocument
                {
                    Id = "g" + Guid.NewGuid().ToString("N")[..8],
                    Name = TagOf(value),    // = tag liệt kê của sticker ⇒ hiển thị đồng bộ
                };
                // The group takes over the sticker's show conditions, so the sticker and attached
                // text appear under the same rule.
                g.ShowWhen = LayerShowWhen.Normalize(stickerRule.ShowWhen);
                g.ShowProductId = stickerRule.ShowProductId;
                LayerGroups.Add(g);
                stickerRule.GroupId = g.Id;
            }

            rule.GroupId = g.Id;
            // The text is moved onto the sticker so the two start out together.
            PlaceTextOnSticker(text, value);
        }

        // Empty groups are pruned first, then the layout is saved, the layer rules are redecorated
        // and applied so the new grouping takes effect right away.
        PruneEmptyGroups();
        PersistSceneLayout();
        DecorateLayersWithRules();
        ApplyLayerRulesAsync();   // đổi nhóm đổi lịch vẽ ngay
    }
}
