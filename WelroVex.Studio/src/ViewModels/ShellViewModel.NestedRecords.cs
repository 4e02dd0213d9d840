using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Services;
using Microsoft.Web.WebView2.Wpf;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>Ngân hàng nội dung: phiên bản và danh sách nội dung.</summary>
    private sealed class BankEntry
    {
        /// <summary>
        /// The initializer keeps Version non-null when an entry is created in code or read from
        /// JSON that lacks the property; an explicit JSON null still overwrites it.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// Starts as an empty list so callers can enumerate or add without a null check; the public
        /// setter lets the whole list be replaced.
        /// </summary>
        public List<string> Bodies { get; set; } = new();
    }

    /// <summary>Ảnh chụp các cài đặt hiện tại, so sánh theo giá trị.</summary>
    private sealed record SettingsSnapshot(string Theme, string Culture, bool Metrics, bool Reconnect,
        bool ConfirmStop, string Zoom, string Orientation, bool KeepVideoAudio, bool Chroma, string ChromaColor,
        double Similarity, double Smoothness, double Spill, string BackendUrl, StudioPrefs Prefs,
        StreamPlatform Platform);

    /// <summary>Một release asset để tải setup mới nhất.</summary>
    private sealed record ReleaseFile(string Url, long? Size);

    /// <summary>Nguồn cập nhật: JSON của release mới nhất (<see cref="LatestRelease"/>), đọc bởi CheckUpdateAsync.</summary>
    private const string LatestReleaseUrl = "https://welrovex.example/releases/latest.json";

    /// <summary>Release mới nhất.</summary>
    private sealed record LatestRelease(string Version, DateTimeOffset? PublishedAt, ReleaseFile? Installer, ReleaseFile? Download);

    /// <summary>Các chế độ xem đang bật.</summary>
    private sealed record ViewModes(bool Sessions, bool Scripts, bool Avatars, bool Products, bool Voices);
}
