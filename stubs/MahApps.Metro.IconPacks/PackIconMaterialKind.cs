// Stand-in for PackIconMaterialKind of the package MahApps.Metro.IconPacks (not served here):
// only the kinds the program names. PackIconMaterial draws each one from Material.Icons by this name.
namespace MahApps.Metro.IconPacks;

public enum PackIconMaterialKind
{
    None,
    Account,
    ArrangeBringForward,
    ArrangeBringToFront,
    ArrangeSendBackward,
    ArrangeSendToBack,
    DotsSquare,
    FormatText,
    Image,
    Layers,
    Lock,
    LockOpen,
    MicrophoneOutline,
    MusicNote,
    Pause,
    Play,
    Restore,
    RotateRight,
    Sticker,
    VideoOutline,
    VolumeHigh,
    VolumeMedium,
    VolumeOff,
    WeatherNight,
    WeatherSunny,
    Webcam,
    WhiteBalanceSunny,
    WindowMaximize,
    WindowRestore,
}
