namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Avatar delivery modes; the string is part of the remote JSON contract.
/// </summary>
public static class RemoteAvatarModes
{
    /// <summary> Avatar as a single transparent video. </summary>
    public const string Video = "video";

    /// <summary> Lip-synced avatar. </summary>
    public const string Lipsync = "lipsync";
}
