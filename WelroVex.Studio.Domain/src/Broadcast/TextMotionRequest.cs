namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>셰이더 텍스트 모션/컬러 튜닝(런타임).</summary>
/// <remarks>
/// Direction: "rtl" | "ltr" | "ttb" | "btt".
/// Color: "solid" | "gradient" | "rainbow".
/// <see cref="Restart"/>가 true면 모션 t를 리셋한다(방향/모드 변경 시 같이 태운다).
/// 값은 C++(설정 clamp)에서 재검증한다.
/// </remarks>
public sealed record TextMotionRequest(
    string Id,
    string Motion,
    double MotionSpeed,
    string Direction,
    string Color,
    double ColorSpeed,
    string Color1,
    string Color2,
    bool Restart = false);

/// <summary>GFX 숫자 줄마름(count-up).</summary>
/// <remarks>
/// 값/max 텍스트 소스(gfx.number)를 <paramref name="From"/>에서 <paramref name="To"/>까지
/// <paramref name="DurationMs"/> 동안 이징하며 <paramref name="Format"/> 문자열로 적는다.
/// <paramref name="Text"/>가 있으면(시청자 값 줄마름) 적기 직전에 "%var%" 치환 후 SetText 한다.
/// count-up 중에는 적절마름이 멈추고, 끝나면 최신 값으로 재개된다.
/// </remarks>
public sealed record TextCountUpRequest(
    string Id,
    long From,
    long To,
    string Format,
    int DurationMs = 600,
    string? Text = null);
