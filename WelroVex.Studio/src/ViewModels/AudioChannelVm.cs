/*
 * Holds one audio channel's observable mute, volume and availability state next to a fixed source
 * id, display name and kind. It picks a Material icon from the kind and turns the volume percent
 * into a clamped linear gain.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MahApps.Metro.IconPacks;

namespace WelroVex.Studio.ViewModels;

public partial class AudioChannelVm : ObservableObject
{
    [ObservableProperty] private bool _muted;
    [ObservableProperty] private double _volumePercent = 100;
    [ObservableProperty] private bool _available = true;

    public AudioChannelVm(string sourceId, string displayName, AudioChannelKind kind)
    {
        SourceId = sourceId;
        DisplayName = displayName;
        Kind = kind;
    }

    public string SourceId { get; }
    public string DisplayName { get; }
    public AudioChannelKind Kind { get; }
    public PackIconMaterialKind IconKind => Kind switch
    {
        AudioChannelKind.Mic => PackIconMaterialKind.MicrophoneOutline,
        AudioChannelKind.Avatar => PackIconMaterialKind.Account,
        AudioChannelKind.Decor => PackIconMaterialKind.MusicNote,
        AudioChannelKind.Tts => PackIconMaterialKind.VolumeHigh,
        _ => PackIconMaterialKind.VolumeMedium
    };

    public bool SuppressPush { get; set; }

    /// <summary>
    /// Clamps the percent into the 0 to 1 range: 40 gives 0.4, 150 gives 1, and 0 or -5 gives 0.
    /// </summary>
    public double VolumeLinear =>
        VolumePercent <= 0 ? 0 : VolumePercent >= 100 ? 1 : VolumePercent / 100.0;
}
