namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>애니메이션 틱 원격계측 스냅샷(스트레스 계측값).</summary>
/// <param name="Tracks">트랙 수.</param>
/// <param name="Looping">재생 루프 수.</param>
/// <param name="GuardActive">조각 무거움 가드 발동 상태.</param>
/// <param name="GuardRemainingMs">가드 해제까지 남은 ms(가드 꺼진 뒤에도 보정이 끝날 때까지 >0).</param>
/// <param name="Lagged">캐치업으로 벌어진 중첩 틱 수(타일모션·번인 설계법A 원격계측).</param>
/// <param name="TickUs">최근 틱 소요 us.</param>
public sealed record AnimationStats(
    int Tracks,
    int Looping,
    bool GuardActive,
    int GuardRemainingMs,
    uint Lagged,
    double TickUs);
