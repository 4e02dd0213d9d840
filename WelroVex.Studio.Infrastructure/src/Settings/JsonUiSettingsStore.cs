/*
 * Loads and saves user interface preferences as indented JSON, at the given path or
 * ui-preferences.json under the user's application-data folder. Load reads through a private DTO
 * whose members are all nullable, so each missing or null property falls back to its own default,
 * and it returns UiSettings.Default when the file is missing, holds JSON null or cannot be read or
 * parsed; it never writes the file.
 */
using System.Text.Json;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Infrastructure.Settings;

public sealed class JsonUiSettingsStore : IUiSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public JsonUiSettingsStore(string? filePath = null)
    {
        // A supplied path is used as is and its folder is not created; only the default folder is.
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            _filePath = filePath;
            return;
        }

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelroVex", "studio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "ui-preferences.json");
    }

    public UiSettings Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return UiSettings.Default;

            // Default options are used here, so property names must match the PascalCase names
            // Save writes, with exact casing.
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_filePath));
            if (dto is null)
                return UiSettings.Default;

            return new UiSettings(
                culture: dto.Culture ?? "vi",
                theme: Enum.TryParse<AppTheme>(dto.Theme, ignoreCase: true, out var theme) ? theme : AppTheme.Light,
                showFooterMetrics: dto.ShowFooterMetrics ?? true,
                autoReconnectBroadcast: dto.AutoReconnectBroadcast ?? true,
                confirmStopStream: dto.ConfirmStopStream ?? true,
                defaultPreviewZoomPercent: dto.DefaultPreviewZoomPercent ?? 100,
                defaultCanvasOrientation: dto.DefaultCanvasOrientation ?? "9:16");
        }
        catch
        {
            return UiSettings.Default;
        }
    }

    public void Save(UiSettings settings)
    {
        var dto = new Dto
        {
            Culture = settings.Culture,
            Theme = settings.Theme.ToString(),
            ShowFooterMetrics = settings.ShowFooterMetrics,
            AutoReconnectBroadcast = settings.AutoReconnectBroadcast,
            ConfirmStopStream = settings.ConfirmStopStream,
            DefaultPreviewZoomPercent = settings.DefaultPreviewZoomPercent,
            DefaultCanvasOrientation = settings.DefaultCanvasOrientation,
        };
        File.WriteAllText(_filePath, JsonSerializer.Serialize(dto, JsonOptions));
    }

    /// <summary>
    /// Nullable members let Load tell an absent key from a stored false or 0.
    /// </summary>
    private sealed class Dto
    {
        public string? Culture { get; set; }
        public string? Theme { get; set; }
        public bool? ShowFooterMetrics { get; set; }
        public bool? AutoReconnectBroadcast { get; set; }
        public bool? ConfirmStopStream { get; set; }
        public int? DefaultPreviewZoomPercent { get; set; }
        public string? DefaultCanvasOrientation { get; set; }
    }
}
