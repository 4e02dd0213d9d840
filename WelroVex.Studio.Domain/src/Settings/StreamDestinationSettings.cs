namespace WelroVex.Studio.Domain.Settings;

/// <summary>Điểm đến RTMP cho luồng phát.</summary>
public sealed class StreamDestinationSettings
{
    public StreamDestinationSettings(string serverUrl, string streamKey, int bitrateKbps = 2500)
    {
        // The server is trimmed, but the key is kept verbatim apart from null becoming "".
        ServerUrl = serverUrl?.Trim() ?? "";
        StreamKey = streamKey ?? "";
        // A zero or negative bitrate falls back to 2500 kbps.
        BitrateKbps = bitrateKbps > 0 ? bitrateKbps : 2500;
    }

    /// <summary>RTMP server, ví dụ <c>rtmp://a.rtmp.youtube.com/live2</c>.</summary>
    public string ServerUrl { get; }

    /// <summary>Stream key / stream name verbatim từ platform.</summary>
    public string StreamKey { get; }

    /// <summary>Hint bitrate — xem <see cref="StreamServiceProfile"/> cho giới hạn tối đa theo platform.</summary>
    public int BitrateKbps { get; }

    /// <summary>
    /// Both the server and the key must be non-blank to count as a destination.
    /// </summary>
    public bool HasDestination =>
        !string.IsNullOrWhiteSpace(ServerUrl) && !string.IsNullOrWhiteSpace(StreamKey);

    public static string DefaultServerUrl(StreamPlatform platform) =>
        StreamServiceProfile.For(platform).DefaultServerUrl;

    public static StreamDestinationSettings Empty { get; } = new("", "", 2500);
}
