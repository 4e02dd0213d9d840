namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>
/// Yêu cầu khung xem thử: chiều rộng tối đa và chất lượng nén.
/// </summary>
public sealed record PreviewFrameRequest(int MaxWidth = 480, int Quality = 72);

/// <summary>
/// Khung xem thử: ảnh dạng base64 dataUrl hoặc tham chiếu shared texture (handle + generation).
/// </summary>
/// <param name="Mode">Chế độ nguồn của khung.</param>
/// <param name="SharedHandle">HANDLE của shared texture.</param>
/// <param name="Generation">Số thế hệ của frame trong shared texture.</param>
/// <param name="AdapterLuid">LUID GPU cung cấp texture.</param>
public sealed record PreviewFrame(
    bool Available,
    string Mode,
    string? ImageDataUrl = null,
    int? Width = null,
    int? Height = null,
    ulong? SharedHandle = null,
    ulong? Generation = null,
    string? AdapterLuid = null);
