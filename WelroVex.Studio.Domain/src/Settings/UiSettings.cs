namespace WelroVex.Studio.Domain.Settings;

/// <summary>Thiết lập giao diện: ngôn ngữ + theme. Tách khỏi CaptureProfile (per-camera).</summary>
public sealed class UiSettings
{
    /// <summary>Ngôn ngữ mặc định (tiếng Việt).</summary>
    public const string DefaultCulture = "vi";

    /// <summary>
    /// Uses the constructor defaults: footer metrics on, auto reconnect on, confirm before stop on,
    /// 100% zoom and 9:16 canvas.
    /// </summary>
    public static UiSettings Default { get; } = new(DefaultCulture, AppTheme.Dark);

    public UiSettings(string culture, AppTheme theme, bool showFooterMetrics = true,
        bool autoReconnectBroadcast = true, bool confirmStopStream = true,
        int defaultPreviewZoomPercent = 100, string defaultCanvasOrientation = "9:16")
    {
        // Trims and lowercases the culture, so " EN " becomes "en". Anything other than "vi" or
        // "en", including null or blank, becomes "vi".
        Culture = NormalizeCulture(culture);
        Theme = theme;
        ShowFooterMetrics = showFooterMetrics;
        AutoReconnectBroadcast = autoReconnectBroadcast;
        ConfirmStopStream = confirmStopStream;
        // Zoom is stored already clamped and snapped, so callers never see an out-of-range value.
        DefaultPreviewZoomPercent = ClampZoom(defaultPreviewZoomPercent);
        DefaultCanvasOrientation = NormalizeOrientation(defaultCanvasOrientation);
    }

    public string Culture { get; }
    public AppTheme Theme { get; }

    /// <summary>Hiện dải FPS/mbps ở chân cửa sổ.</summary>
    public bool ShowFooterMetrics { get; }

    /// <summary>Khôi phục RTMP (true) hay chỉ giữ local khi rớt.</summary>
    public bool AutoReconnectBroadcast { get; }

    /// <summary>Hỏi trước khi dừng stream (giữ câu chốt ON AIR).</summary>
    public bool ConfirmStopStream { get; }

    /// <summary>Zoom preview mặc định (50–200%).</summary>
    public int DefaultPreviewZoomPercent { get; }

    /// <summary>Hướng canvas mặc định cho camera mới.</summary>
    public string DefaultCanvasOrientation { get; }

    /// <summary>Clone với culture mới — luôn chuẩn hoá.</summary>
    public UiSettings WithCulture(string culture) => Clone(culture: culture);

    /// <summary>Clone với theme mới.</summary>
    public UiSettings WithTheme(AppTheme theme) => Clone(theme: theme);

    /// <summary>Clone với các Tùy chọn (null = giữ nguyên).</summary>
    public UiSettings WithPrefs(
        bool? showFooterMetrics = null, bool? autoReconnectBroadcast = null,
        bool? confirmStopStream = null, int? defaultPreviewZoomPercent = null,
        string? defaultCanvasOrientation = null) =>
        Clone(showFooterMetrics: showFooterMetrics,
            autoReconnectBroadcast: autoReconnectBroadcast,
            confirmStopStream: confirmStopStream,
            defaultPreviewZoomPercent: defaultPreviewZoomPercent,
            defaultCanvasOrientation: defaultCanvasOrientation);

    /// <summary>
    /// Every copy goes back through the constructor, so normalisation runs again. A null argument
    /// keeps the current value, so these methods can never clear a field to null.
    /// </summary>
    private UiSettings Clone(string? culture = null, AppTheme? theme = null,
        bool? showFooterMetrics = null, bool? autoReconnectBroadcast = null,
        bool? confirmStopStream = null, int? defaultPreviewZoomPercent = null,
        string? defaultCanvasOrientation = null) =>
        new(culture ?? Culture,
            theme ?? Theme,
            showFooterMetrics ?? ShowFooterMetrics,
            autoReconnectBroadcast ?? AutoReconnectBroadcast,
            confirmStopStream ?? ConfirmStopStream,
            defaultPreviewZoomPercent ?? DefaultPreviewZoomPercent,
            defaultCanvasOrientation ?? DefaultCanvasOrientation);

    /// <summary>Chuẩn hoá mã ngôn ngữ: chỉ chấp nhận "vi"/"en", còn lại → "vi".</summary>
    public static string NormalizeCulture(string? culture) =>
        string.IsNullOrWhiteSpace(culture)
        ? DefaultCulture : culture.Trim().ToLowerInvariant() is DefaultCulture or "en"
            ? culture.Trim().ToLowerInvariant() : DefaultCulture;

    /// <summary>
    /// Only an exact, case-sensitive "16:9" is kept. Null, " 16:9" and every other value become
    /// "9:16".
    /// </summary>
    public static string NormalizeOrientation(string? orientation) =>
        string.Equals(orientation, "16:9", StringComparison.Ordinal) ? "16:9" : "9:16";

    /// <summary>
    /// Values below 50 become 50 and values above 200 become 200. Values in between snap to the
    /// nearest multiple of 25: 110 → 4.4 → 100, and 113 → 4.52 → 125. Integer input never lands
    /// exactly on a half step.
    /// </summary>
    public static int ClampZoom(int percent) =>
        percent < 50 ? 50 : percent > 200 ? 200 : (int)(Math.Round(percent / 25.0) * 25);
}
