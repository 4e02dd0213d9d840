namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>방송 모드 정규화. host/hybrid는 방송자가 송출을 제어하므로 카메라를 캔버스에 합성한다.</summary>
public static class BroadcastModes
{
    /// <summary>방송자 카메라+시청자 TTS 합성(가드 시 사람 1인 고정).</summary>
    public const string Host = "host";

    /// <summary>방송자 카메라+AI 합성.</summary>
    public const string Hybrid = "hybrid";

    /// <summary>AI 단독(카메라 없음).</summary>
    public const string Ai = "ai";

    /// <summary>허용된 모드로 정규화. 알 수 없는 값은 AI 단독(기존 동작).</summary>
    public static string Normalize(string mode) =>
        mode == Host || mode == Hybrid ? mode : Ai;

    /// <summary>이 모드는 방송자 카메라를 캔버스에 합성하는가.</summary>
    public static bool UsesCamera(string mode) => mode == Host || mode == Hybrid;
}
