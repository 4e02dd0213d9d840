using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.ViewModels;

/// <summary>Kênh phát RTMP theo nền tảng: chỉ giữ URL và stream key riêng từng kênh.</summary>
public sealed partial class PlatformRtmpVm : ObservableObject
{
    public required StreamPlatform Platform { get; init; }
    public required string DefaultServerUrl { get; init; }
    public int BitrateKbps { get; set; } = 2500;

    /// <summary>
    /// Starts empty, so IsCustomServer is true until a URL is set, unless DefaultServerUrl is also
    /// empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomServer))]
    private string _serverUrl = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKey))]
    private string _streamKey = "";

    [ObservableProperty] private bool _revealKey;
    [ObservableProperty] private string _hint = "";

    /// <summary>
    /// Only ServerUrl is trimmed and case is ignored, so padding or casing differences still count
    /// as the default server.
    /// </summary>
    public bool IsCustomServer => !string.Equals(
        ServerUrl.Trim(), DefaultServerUrl, StringComparison.OrdinalIgnoreCase);

    public bool HasKey => !string.IsNullOrWhiteSpace(StreamKey);

    [RelayCommand]
    private void UseDefaultServer() => ServerUrl = DefaultServerUrl;
}

/// <summary>Mục cấu hình có mã máy và nhãn hiển thị.</summary>
public sealed record SettingsOption(string Code, string Label)
{
    /// <summary>
    /// Lets controls without an item template show Label instead of the record's generated text.
    /// </summary>
    public override string ToString() => Label;
}
