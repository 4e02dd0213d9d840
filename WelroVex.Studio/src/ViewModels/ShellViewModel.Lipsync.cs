/*
 * Gathers several Shell editor concerns: text-layer motion and colour effects, trial notices,
 * avatar chroma-key setup, picture filters, list view-mode storage, and the AI voice host with its
 * voice cache. Editor fields are normalized into per-layer animation documents, saved, and pushed
 * to the broadcast side only while it is connected. Chroma sliders show 0–1 fractions as 1–1000
 * integers. Filter changes are debounced, saved as preferences and then sent. Voice synthesis runs
 * in chained batches whose tasks are shared through a pending map keyed by cache path until each
 * batch ends.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Application.Billing;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // ===== Lớp chữ =====

    private List<TextLayerDocument> SnapshotTextLayers()
    {
        // The editor's text is flushed into the active layer first, so unsaved typing is part of
        // the snapshot. Only layers with non-blank text or marked dynamic are kept, and each
        // passes through Clone, so the list holds those results rather than the live layer
        // objects.
        SaveActiveTextFromEditor();
        return _textLayers
            .Where(t => !string.IsNullOrWhiteSpace(t.Text) || t.IsDynamic)
            .Select(t => t.Clone())
            .ToList();
    }

    private string NewTextLayerId()
    {
        // Returns the first of t2…t999 not already used, compared case-insensitively; with t2 and
        // t3 taken the result is t4.
        for (var n = 2; n < 1000; n++)
        {
            var id = "t" + n;
            if (!_textLayers.Any(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))) return id;
        }
        // Reached only when all 998 short ids are taken; six hex characters of a new GUID are
        // used, and they are not checked against existing ids.
        return "t" + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    /// <summary>
    /// These compare against the literal codes, so they are true only for an exact, case-sensitive
    /// match.
    /// </summary>
    public bool LayerTextMotionIsMarquee => LayerTextMotion == "marquee";
    public bool LayerTextColorIsGradient => LayerTextColorFx == "gradient";

    public IReadOnlyList<LayerOption> LayerTextMotionOptions { get; } = new LayerOption[]
    {
        new(LayerAnimations.None, "Không"),
        new(LayerAnimations.TextMarquee, "Chữ chạy"),
        new(LayerAnimations.TextReveal, "Hiện từng chữ"),
    };
    public IReadOnlyList<LayerOption> LayerTextMotionDirOptions { get; } = new LayerOption[]
    {
        new("left", "Sang trái"),
        new("right", "Sang phải"),
    };
    public IReadOnlyList<LayerOption> LayerTextColorOptions { get; } = new LayerOption[]
    {
        new(LayerAnimations.None, "Không"),
        new(LayerAnimations.TextHue, "Đổi màu"),
        new(LayerAnimations.TextGlow, "Phát sáng"),
        new(LayerAnimations.TextGradient, "Chuyển sắc"),
    };

    /// <summary>
    /// A null doc gives the defaults: normalized empty motion and colour effect, direction left and
    /// the fixed ARGB colours. Any direction other than "right" is shown as left.
    /// </summary>
    private void LoadTextMotionEditor(LayerAnimationDocument? doc, bool isText)
    {
        LayerAnimShowTextMotion = isText;
        LayerTextMotion = LayerAnimations.NormalizeTextMotion(doc?.TextMotion);
        LayerTextMotionDir = doc?.TextMotionDir == "right" ? "right" : "left";
        LayerTextColorFx = LayerAnimations.NormalizeTextColor(doc?.TextColor);
        LayerTextColor1 = string.IsNullOrWhiteSpace(doc?.TextColor1) ? "#FFFFD54F" : doc!.TextColor1;
        LayerTextColor2 = string.IsNullOrWhiteSpace(doc?.TextColor2) ? "#FFFF4081" : doc!.TextColor2;
    }

    private void ApplyTextMotionEditor()
    {
        // Skips while the editor is being loaded, so filling the fields cannot write back into the
        // doc, and skips when the selection is not a text layer.
        if (_loadingLayerAnimEditor || SelectedSceneLayer is not { IsText: true } layer) return;

        var anim = EnsureAnimDoc(layer.Key);
        anim.TextMotion = LayerAnimations.NormalizeTextMotion(LayerTextMotion);
        anim.TextMotionDir = LayerTextMotionDir == "right" ? "right" : "left";
        anim.TextColor = LayerAnimations.NormalizeTextColor(LayerTextColorFx);
        // Colours that fail ValidArgb silently revert to the same defaults LoadTextMotionEditor
        // uses.
        anim.TextColor1 = ValidArgb(LayerTextColor1, "#FFFFD54F");
        anim.TextColor2 = ValidArgb(LayerTextColor2, "#FFFF4081");
        // A doc left with no effect and no exit fade is dropped from LayerAnims, matching the key
        // case-insensitively. The layout is then persisted and the change pushed with restart,
        // without awaiting the push.
        if (!anim.HasEffect && !anim.ExitFade)
        {
            LayerAnims.RemoveAll(a => string.Equals(a.Key, layer.Key, StringComparison.OrdinalIgnoreCase));
        }
        DecorateLayersWithRules();
        PersistSceneLayout();
        _ = PushTextMotionAsync(layer, true);
    }

    private static string ValidArgb(string? hex, string fallback)
    {
        // Trims and adds a missing '#', then accepts 6 or 8 hex digits and uppercases them: "
        // ff00aa " becomes "#FF00AA". "12345" or null gives the fallback.
        var value = (hex ?? "").Trim();
        if (!value.StartsWith('#')) value = "#" + value;
        return Regex.IsMatch(value, "^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$") ? value.ToUpperInvariant() : fallback;
    }

    private async Task PushTextMotionAsync(SceneLayerVm layer, bool restart = false)
    {
        // Nothing is sent while disconnected. Speeds come from the normalized motion and colour
        // effect, with speed "mid" when there is no doc. Any exception is swallowed, so the saved
        // doc and the live overlay can differ after a failed push.
        if (!_broadcast.IsConnected || !layer.IsText) return;
        var anim = AnimDocFor(layer.Key);
        var motion = LayerAnimations.NormalizeTextMotion(anim?.TextMotion);
        var color = LayerAnimations.NormalizeTextColor(anim?.TextColor);
        var (motionSpeed, colorSpeed) = LayerAnimations.TextMotionSpeeds(motion, color, anim?.Speed ?? "mid");
        try
        {
            await _broadcast.SetTextMotionAsync(new TextMotionRequest(
                HostIdOf(layer), motion, motionSpeed,
                anim?.TextMotionDir == "right" ? "right" : "left",
                color, colorSpeed,
                anim?.TextColor1 ?? "#FFFFD54F", anim?.TextColor2 ?? "#FFFF4081",
                restart), CancellationToken.None).ConfigureAwait(true);
        }
        catch { }
    }

    private void RestartRevealTexts()
    {
        // ToList takes a snapshot before the pushes start. Only layers whose stored TextMotion is
        // exactly "reveal" are restarted.
        foreach (var layer in SceneLayers.Where(l => l.IsText && AnimDocFor(l.Key)?.TextMotion == "reveal").ToList())
        {
            _ = PushTextMotionAsync(layer, true);
        }
    }

    // ===== Dùng thử =====

    private void ApplyTrialState(string planCode, string planStatus, DateTimeOffset? periodEnd)
    {
        // IsTrialEnded is refreshed on every call. The warning is shown at most once per view
        // model, never after the trial has ended, and only when TrialDaysLeft returns a value.
        IsTrialEnded = WelroVex.Studio.Application.Billing.RenewalNotice.IsTrialEnded(planCode, planStatus);
        if (_trialToastShown || IsTrialEnded) return;
        if (WelroVex.Studio.Application.Billing.RenewalNotice.TrialDaysLeft(planCode, planStatus, periodEnd, DateTimeOffset.Now) is not { } daysLeft) return;
        _trialToastShown = true;
        Notify.Warning(WelroVex.Studio.Application.Billing.RenewalNotice.TrialText(daysLeft, periodEnd!.Value), "Sắp hết dùng thử");
    }

    private async Task OfferUpgradeForTrialEndedAsync()
    {
        var result = await RequestConfirmAsync(
            "Đã hết thời gian dùng thử",
            "Đã hết thời gian dùng thử. Bạn vẫn mở xem được phiên live; nâng cấp Premium để lưu thay đổi, tạo phiên mới và lên live.",
            "Nâng cấp Premium", "Để sau", false, "").ConfigureAwait(true);
        // Only the primary button opens the upgrade. "Để sau" or any other result does nothing.
        if (result == StudioConfirmResult.Primary) UpgradePlan();
    }

    // ===== Thiết lập avatar =====

    public bool AvatarTabIsGeneral => AvatarSetupTab == "general";
    public bool AvatarTabIsChroma => AvatarSetupTab == "chroma";
    public bool AvatarTabIsPicture => AvatarSetupTab == "picture";

    [RelayCommand]
    private void SelectAvatarSetupTab(string tab)
    {
        // Any tab value other than "chroma" or "picture", null included, becomes "general".
        // Switching to chroma also calls NotifyChromaTarget.
        AvatarSetupTab = tab is "chroma" or "picture" ? tab : "general";
        if (AvatarTabIsChroma) NotifyChromaTarget();
    }

    public IReadOnlyList<SettingsOption> ChromaKeyTypeOptions => ChromaKeyTypes;

    public SettingsOption SelectedChromaKeyType
    {
        get
        {
            // Auto mode maps to the first option. Otherwise the preset whose colour equals
            // ChromaColor, ignoring case, picks the option. No match yields the default pair with
            // a null Key, which selects "custom".
            if (IsChromaAuto) return ChromaKeyTypes[0];
            var preset = ChromaPresetColors.FirstOrDefault(p => string.Equals(p.Value, ChromaColor, StringComparison.OrdinalIgnoreCase));
            return ChromaKeyTypes.First(o => o.Code == (preset.Key ?? "custom"));
        }
        set
        {
            // Re-selecting the current type does nothing. "custom" starts from the colour detected
            // in the avatar video, or "#00B140" when nothing is detected.
            if (value is null || value.Code == SelectedChromaKeyType.Code) return;
            if (value.Code == "custom")
            {
                SelectChromaColor(DetectCurrentAvatarKey() ?? "#00B140");
                return;
            }
            // When the code equals ChromaAutoKey.Auto, that value is passed through as it is.
            // Any other code must be a key of ChromaPresetColors.
            SelectChromaColor(value.Code == ChromaAutoKey.Auto ? ChromaAutoKey.Auto : ChromaPresetColors[value.Code]);
        }
    }

    public bool IsChromaCustom => SelectedChromaKeyType.Code == "custom";

    public string ChromaCustomHex
    {
        // Empty while in auto mode. The setter accepts only six hex digits, so an 8-digit ARGB
        // value is ignored here. "00b140" is stored as "#00B140", and invalid input leaves the
        // colour unchanged.
        get => IsChromaAuto ? "" : ChromaColor;
        set
        {
            var hex = (value ?? "").Trim();
            if (!hex.StartsWith('#')) hex = "#" + hex;
            if (Regex.IsMatch(hex, "^#[0-9A-Fa-f]{6}$")) SelectChromaColor(hex.ToUpperInvariant());
        }
    }

    public WpfBrush ChromaKeySwatch
    {
        get
        {
            // In auto mode the swatch previews the key auto-keying would use: the colour peeked
            // from the preview video if IsSafeKey accepts it with the current similarity and
            // smoothness, otherwise FallbackFor of that result. A colour string that cannot be
            // parsed shows as transparent.
            var hex = ChromaColor;
            if (IsChromaAuto)
            {
                var path = CurrentAvatarVideoPath;
                var detected = !string.IsNullOrEmpty(path) ? ChromaKeyDetector.Peek(path) : null;
                hex = detected != null && ChromaAutoKey.IsSafeKey(detected, ChromaSimilarity, ChromaSmoothness)
                    ? detected
                    : ChromaAutoKey.FallbackFor(detected);
            }
            try
            {
                return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                return System.Windows.Media.Brushes.Transparent;
            }
        }
    }

    private string? CurrentAvatarVideoPath => ChromaPreviewPath;

    private string? DetectCurrentAvatarKey()
    {
        var path = CurrentAvatarVideoPath;
        return string.IsNullOrEmpty(path) ? null : ChromaKeyDetector.Detect(path);
    }

    [RelayCommand]
    private void PickChromaFromVideo()
    {
        var key = DetectCurrentAvatarKey();
        // When no key is detected the user gets a status message and the chroma colour stays as it
        // was.
        if (key == null)
        {
            BroadcastStatus = "Không đo được màu phông (xanh lá / xanh dương / hồng tím) trong video avatar này";
            return;
        }
        SelectChromaColor(key);
    }

    /// <summary>
    /// These expose 0–1 fractions as 1–1000 whole numbers. The setter rounds, clamps and divides:
    /// 150 stores 0.15, 0 stores 0.001 and 2000 stores 1.0.
    /// </summary>
    public double ChromaSimilarityObs
    {
        get => Math.Round(ChromaSimilarity * 1000d);
        set => ChromaSimilarity = Math.Clamp(Math.Round(value), 1d, 1000d) / 1000d;
    }

    public double ChromaSmoothnessObs
    {
        get => Math.Round(ChromaSmoothness * 1000d);
        set => ChromaSmoothness = Math.Clamp(Math.Round(value), 1d, 1000d) / 1000d;
    }

    public double ChromaSpillObs
    {
        get => Math.Round(ChromaSpill * 1000d);
        set => ChromaSpill = Math.Clamp(Math.Round(value), 1d, 1000d) / 1000d;
    }

    /// <summary>
    /// Raises change notifications for the computed chroma properties, which have no backing fields
    /// of their own to notify.
    /// </summary>
    private void NotifyChromaViews()
    {
        OnPropertyChanged(nameof(ChromaSimilarityObs));
        OnPropertyChanged(nameof(ChromaSmoothnessObs));
        OnPropertyChanged(nameof(ChromaSpillObs));
        OnPropertyChanged(nameof(SelectedChromaKeyType));
        OnPropertyChanged(nameof(IsChromaCustom));
        OnPropertyChanged(nameof(ChromaCustomHex));
        OnPropertyChanged(nameof(ChromaKeySwatch));
    }

    [RelayCommand]
    private void ResetChromaDefaults()
    {
        // Goes back to auto-keying with fixed default tolerances, full opacity and neutral
        // contrast, brightness and gamma.
        SelectChromaColor(ChromaAutoKey.Auto);
        ChromaSimilarity = 0.15;
        ChromaSmoothness = 0.08;
        ChromaSpill = 0.08;
        ChromaOpacity = 1d;
        ChromaContrast = 0d;
        ChromaBrightness = 0d;
        ChromaGamma = 0d;
    }

    private void ApplyChromaExtras(ModeASession session)
    {
        session.ChromaOpacity = ChromaOpacity;
        session.ChromaContrast = ChromaContrast;
        session.ChromaBrightness = ChromaBrightness;
        session.ChromaGamma = ChromaGamma;
        // CurrentVideoFilters builds a new object on every read, so the session gets the filter
        // values as they are now.
        session.VideoFilters = CurrentVideoFilters;
    }

    /// <summary>
    /// Zero when crossfade is off, whatever LoopCrossfadeLengthMs holds.
    /// </summary>
    private int LoopCrossfadeMs => LoopCrossfade ? LoopCrossfadeLengthMs : 0;

    // ===== Bộ lọc hình =====

    public IReadOnlyList<SettingsOption> LutOptions => LutChoices;
    public bool IsLutCustom => SelectedLut.Code == "custom";
    /// <summary>
    /// An empty LUT code means no LUT.
    /// </summary>
    public bool HasLut => SelectedLut.Code.Length > 0;

    public string FilterLutCustomName => string.IsNullOrEmpty(FilterLutCustomPath) ? "Chưa chọn file" : Path.GetFileName(FilterLutCustomPath);

    private string ResolvedLutPath
    {
        get
        {
            // "" resolves to no LUT. "custom" resolves to the chosen file only if it still exists,
            // otherwise to "". Any other code maps to a bundled file, e.g. code "x" to
            // Assets/Luts/x.png under the app base directory.
            var code = SelectedLut.Code;
            return code switch
            {
                "" => "",
                "custom" => File.Exists(FilterLutCustomPath) ? FilterLutCustomPath : "",
                _ => Path.Combine(AppContext.BaseDirectory, "Assets", "Luts", code + ".png")
            };
        }
    }

    public VideoFilterSettings CurrentVideoFilters => new()
    {
        Gamma = FilterGamma,
        Contrast = FilterContrast,
        Brightness = FilterBrightness,
        Saturation = FilterSaturation,
        HueShift = FilterHueShift,
        Sharpness = FilterSharpness,
        LutPath = ResolvedLutPath,
        LutAmount = FilterLutAmount,
        CropLeft = FilterCropLeft,
        CropTop = FilterCropTop,
        CropRight = FilterCropRight,
        CropBottom = FilterCropBottom
    };

    [RelayCommand]
    private void ChooseLutFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn file LUT",
            Filter = "LUT (*.cube;*.png)|*.cube;*.png"
        };
        // Cancelling the dialog keeps the previous custom path.
        if (dialog.ShowDialog() == true) FilterLutCustomPath = dialog.FileName;
    }

    [RelayCommand]
    private void ResetPictureFilters()
    {
        FilterBrightness = 0d;
        FilterContrast = 0d;
        FilterSaturation = 0d;
        FilterGamma = 0d;
        FilterHueShift = 0d;
        FilterSharpness = 0d;
        SelectedLut = LutChoices[0];
        FilterLutAmount = 1d;
        FilterCropLeft = 0;
        FilterCropTop = 0;
        FilterCropRight = 0;
        FilterCropBottom = 0;
    }

    private void ScheduleVideoFiltersApply()
    {
        // Debounce: only the call that flips the flag from 0 to 1 schedules work, so further calls
        // within the window are absorbed. After 180 ms the apply runs on the UI dispatcher and
        // reads the filter values current at that moment.
        if (Interlocked.CompareExchange(ref _videoFiltersApplyScheduled, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(180).ConfigureAwait(false);
                var dispatcher = WpfApp.Current?.Dispatcher;
                if (dispatcher is null) return;
                await dispatcher.InvokeAsync(() => ApplyVideoFiltersAsync());
            }
            finally
            {
                // Cleared in finally, so a missing dispatcher or an exception cannot leave applies
                // blocked forever.
                Interlocked.Exchange(ref _videoFiltersApplyScheduled, 0);
            }
        });
    }

    private async Task ApplyVideoFiltersAsync()
    {
        // Preferences are saved before the connection check, so changes made while offline are
        // still kept. Send errors go to LastError instead of being thrown.
        SaveVideoFilterPrefs();
        if (!_broadcast.IsConnected) return;
        try
        {
            await _broadcast.SetVideoFiltersAsync(new VideoFiltersRequest("avatar", CurrentVideoFilters), CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    private void SaveVideoFilterPrefs()
    {
        new VideoFilterPrefs
        {
            // Chroma values come from SessionChroma. Bundled LUTs are stored by code with an empty
            // LutPath, while a custom LUT keeps its raw path even if the file is gone.
            ChromaColor = SessionChroma.Color,
            Similarity = SessionChroma.Similarity,
            Smoothness = SessionChroma.Smoothness,
            Spill = SessionChroma.Spill,
            Opacity = SessionChroma.Opacity,
            Contrast = SessionChroma.Contrast,
            Brightness = SessionChroma.Brightness,
            Gamma = SessionChroma.Gamma,
            Lut = SelectedLut.Code,
            LoopCrossfade = LoopCrossfade,
            Filters = CurrentVideoFilters with { LutPath = SelectedLut.Code == "custom" ? FilterLutCustomPath : "" }
        }.Save();
    }

    // ===== Chế độ xem danh sách =====

    private void LoadViewModes()
    {
        try
        {
            // A missing file or a null result keeps the current modes. While the flag is set,
            // SaveViewModes returns early, so setting these properties cannot rewrite the file
            // halfway through loading.
            if (!File.Exists(ViewModesPath)) return;
            var modes = JsonSerializer.Deserialize<ViewModes>(File.ReadAllText(ViewModesPath));
            if (modes is null) return;
            _viewModesLoading = true;
            IsSessionsListView = modes.Sessions;
            IsScriptsListView = modes.Scripts;
            IsAvatarsListView = modes.Avatars;
            IsProductsListView = modes.Products;
            IsVoicesListView = modes.Voices;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // Cleared in finally so saving works again after a failed read. I/O, JSON and access
            // errors are ignored.
            _viewModesLoading = false;
        }
    }

    private void SaveViewModes()
    {
        if (_viewModesLoading) return;
        try
        {
            // Write failures are ignored, so the choice simply is not remembered.
            Directory.CreateDirectory(Path.GetDirectoryName(ViewModesPath)!);
            File.WriteAllText(ViewModesPath, JsonSerializer.Serialize(new ViewModes(
                IsSessionsListView, IsScriptsListView, IsAvatarsListView, IsProductsListView, IsVoicesListView)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // ===== Host giọng AI =====

    public ObservableCollection<VoiceInsertVm> VoiceInserts { get; } = new();
    public ObservableCollection<ApiAiVoice> HostVoiceOptions { get; } = new();

    public string LipsyncFooterText
    {
        get
        {
            // While stopped, the status is shown, or a preparing message if it is empty. While
            // running, the current line is shown, falling back to the status.
            if (!IsVoiceHostRunning)
                return VoiceHostStatus.Length > 0 ? VoiceHostStatus : "Đang chuẩn bị đọc kịch bản…";
            return VoiceNowLine.Length > 0 ? "Đang đọc: " + VoiceNowLine : VoiceHostStatus;
        }
    }

    public bool HasVoiceInserts => VoiceInserts.Count > 0;
    public string VoiceHostToggleLabel => IsVoiceHostRunning ? "Dừng đọc" : "Bắt đầu đọc";
    public bool CanChangeHostVoice => !IsVoiceHostRunning;

    /// <summary>
    /// A blank session voice falls back to DefaultAiVoiceCode.
    /// </summary>
    private string HostVoiceCode => string.IsNullOrWhiteSpace(_sessionHostVoice) ? DefaultAiVoiceCode : _sessionHostVoice;

    /// <summary>The voice host runner, created on first use by <see cref="VoiceHost"/>.</summary>
    private VoiceHostRunner? _voiceHost;
    /// <summary>True while the host (not the assistant) is speaking; set off the UI thread, read by the clip filter.</summary>
    private volatile bool _voiceSpeakingNow;
    /// <summary>Voice cache files being synthesized by a running batch, so a reader awaits that batch instead of asking again.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task> _pendingVoiceLines =
        new(StringComparer.OrdinalIgnoreCase);

    private VoiceHostRunner VoiceHost
    {
        get
        {
            // Created lazily on first access. Runner events can fire off the UI thread, so each
            // handler marshals through RunOnUi. The exception is _voiceSpeakingNow, which is
            // volatile and written directly.
            if (_voiceHost is not null) return _voiceHost;

            var runner = new VoiceHostRunner(_broadcast, SynthesizeVoiceLineAsync);
            runner.Inserts.Changed += () => RunOnUi(SyncVoiceInserts);
            runner.LineStarted += line => RunOnUi(() =>
            {
                // Lines not from the script get the "[chèn] " prefix, and a product name is joined
                // with " · ": product "A" and text "B" inserted give "[chèn] A · B".
                var prefix = line.Source == "script" ? "" : "[chèn] ";
                var product = string.IsNullOrEmpty(line.ProductName) ? "" : line.ProductName + " · ";
                VoiceNowLine = prefix + product + line.Text;
                MarkCurrentVoiceLine(line);
                RecordHostStat(s => s.RecordVoiceLine());
            });
            runner.SpeakingChanged += speaking =>
            {
                // True only while speaking and the current line is not from the assistant. The
                // avatar is ducked only in clip host mode.
                _voiceSpeakingNow = speaking && runner.Current?.Source != "assistant";
                RunOnUi(() =>
                {
                    IsVoiceSpeaking = speaking;
                    if (_sessionHostMode == "clip") DuckAvatarForReply(speaking);
                });
            };
            runner.Failed += message => RunOnUi(() => VoiceHostStatus = "Lỗi giọng AI: " + message);
            runner.Stopped += () => RunOnUi(OnVoiceHostStopped);

            _voiceHost = runner;
            ApplyLipsyncRunnerOptions();
            return runner;
        }
    }

    private void SyncVoiceInserts()
    {
        // The list is rebuilt from a runner snapshot. If no runner exists yet, it is left empty.
        VoiceInserts.Clear();
        if (_voiceHost is not null)
        {
            foreach (var line in _voiceHost.Inserts.Snapshot())
            {
                VoiceInserts.Add(new VoiceInsertVm(line));
            }
        }
        OnPropertyChanged(nameof(HasVoiceInserts));
    }

    private static string VoiceCachePath(string voice, string text)
    {
        // The file name is the first 32 lowercase hex digits of SHA-256 over CacheTag, voice, "|"
        // and text. The same voice and text always share a file, and a different CacheTag gives
        // new names. The folder is created on every call.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LocalTts.CacheTag + voice + "|" + text)))
            .Substring(0, 32)
            .ToLowerInvariant();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "voice-cache");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, hash + ".wav");
    }

    /// <summary>
    /// A file of 44 bytes or less, the size of a bare WAV header, counts as not cached.
    /// </summary>
    private static bool IsCachedWav(string path) => File.Exists(path) && new FileInfo(path).Length > 44L;

    private async Task PrefetchVoiceLinesAsync(IReadOnlyList<VoiceLine> lines)
    {
        // The voice is read once, so every batch and cache key in this call uses it even if the
        // setting changes meanwhile. Only lines without an AudioPath whose distinct text has no
        // usable cached WAV are requested.
        var voice = HostVoiceCode;
        var missing = lines
            .Where(l => l.AudioPath == null)
            .Select(l => l.Text)
            .Distinct(StringComparer.Ordinal)
            .Where(t => !IsCachedWav(VoiceCachePath(voice, t)))
            .ToList();

        var batches = new List<List<string>>();
        foreach (var text in missing)
        {
            // A new batch starts when there is none yet, when the last one holds
            // 20 texts, or when adding this text would take it over 6000
            // characters. For example, texts of 4000 and 2500 characters go into two batches. A
            // single text over 6000 still gets a batch of its own.
            if (batches.Count == 0
                || batches[^1].Count >= 20
                || batches[^1].Sum(x => x.Length) + text.Length > 6000)
            {
                batches.Add(new List<string>());
            }
            batches[^1].Add(text);
        }

        // Batches are chained so each starts after the previous one ends, failed or not, which
        // means one failure does not stop later batches. Each text's cache path maps to its batch
        // task so readers can await it. Only the first batch is awaited here, and only its error
        // reaches VoiceHostStatus.
        Task? first = null;
        var previous = Task.CompletedTask;
        foreach (var batch in batches)
        {
            var task = previous.ContinueWith(_ => RunVoiceBatchAsync(batch, voice), TaskScheduler.Default).Unwrap();
            foreach (var text in batch)
            {
                _pendingVoiceLines[VoiceCachePath(voice, text)] = task;
            }
            previous = task;
            first ??= task;
        }

        if (first != null)
        {
            try
            {
                await first.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                VoiceHostStatus = "Lỗi tạo giọng: " + ex.Message;
            }
        }
    }

    private async Task RunVoiceBatchAsync(List<string> texts, string voice)
    {
        try
        {
            var auth = _authStore.Load();
            // Without a token, a parseable workspace id and a backend URL the batch throws, which
            // faults its task for anyone awaiting it.
            if (string.IsNullOrWhiteSpace(auth.AccessToken) || !Guid.TryParse(auth.WorkspaceId, out var workspaceId) || string.IsNullOrWhiteSpace(BackendUrl))
                throw new InvalidOperationException("Chưa đăng nhập máy chủ.");

            var result = await _apiClient.AiSynthesizeSpeechBatchAsync(
                BackendUrl, auth.AccessToken, workspaceId, texts, voice, 1d,
                CancellationToken.None, null, SessionLanguage).ConfigureAwait(false);
            foreach (var item in result.Items)
            {
                var path = VoiceCachePath(voice, item.Text);
                // Writing to a .tmp file and then moving it over the target means IsCachedWav
                // never sees a half-written file.
                var tmp = path + ".tmp";
                await File.WriteAllBytesAsync(tmp, Convert.FromBase64String(item.AudioBase64)).ConfigureAwait(false);
                File.Move(tmp, path, true);
            }
            if (result.CreditsCharged > 0)
            {
                // Credits are refreshed on the UI thread only when the batch was charged.
                RunOnUi(() => RefreshCreditsAsync());
            }
        }
        finally
        {
            // Pending entries are removed whether the batch succeeded or threw, so readers stop
            // finding its task once it has ended.
            foreach (var text in texts)
            {
                _pendingVoiceLines.TryRemove(VoiceCachePath(voice, text), out _);
            }
        }
    }
}
