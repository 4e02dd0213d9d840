namespace WelroVex.Studio.Domain.Settings;

/// <summary>
///     Kết quả kiểm tra tương thích theo cấu hình bên ngoài.
/// </summary>
/// <param name="IsCompatible">Có tương thích hay không.</param>
/// <param name="Issues">Các vấn đề phát sinh.</param>
/// <param name="SuggestedWidth">Chiều rộng gợi ý.</param>
/// <param name="SuggestedHeight">Chiều cao gợi ý.</param>
/// <param name="SuggestedFps">FPS gợi ý.</param>
/// <param name="SuggestedBitrateKbps">Bitrate gợi ý.</param>
public sealed record StreamCompatibilityResult(
    bool IsCompatible,
    IReadOnlyList<string> Issues,
    int SuggestedWidth,
    int SuggestedHeight,
    int SuggestedFps,
    int SuggestedBitrateKbps);
