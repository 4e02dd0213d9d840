namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>
/// 브릿지(@welrovex/caster-core)가 호출하는 native 방송 포트.
/// Windows 구현 = WelroVex Studio(obs-studio); 미리보기 = libobs SRV + D3D11/Metal sRGB RTV → venus:texture-present(WebGPU composite.wgsl).
/// 구현은 <see cref="Studio.Platform"/>(P/Invoke). 실엔진 파이프라인:
/// 캔버스 리셋 + 씬 + 트랙별 first-class 액션 + 목록.
/// 읽기/명령 분리: "get*"/"list*"만 상태 읽기.
/// </summary>
public interface IBroadcastEngine : IAsyncDisposable
{
    /// <summary>서비스 연결 여부. 캐파 호출의 선행 조건.</summary>
    bool IsConnected { get; }

    /// <summary>연결 상태 변경 알림.</summary>
    event Action<bool> ConnectionChanged;

    /// <summary>브리지 stream-open.</summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>브리지 stream-close(엔진은 살려둔다).</summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>연결 + 설정 + 장면. 프로세스 lifecycle 조회.</summary>
    Task<EngineStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>캔버스 리셋(baseW×baseH 베이스만, main 씬+출력 재생성, 트랙 0). idempotent.</summary>
    Task InitializeAsync(InitializeCanvasRequest request, CancellationToken cancellationToken = default);

    /// <summary>씬 추가+활성화(이미 있으면 재사용).</summary>
    Task CreateSceneAsync(string name = "main", CancellationToken cancellationToken = default);

    /// <summary>
    /// InitializeAsync resets the canvas to zero tracks, so sources added with this and the other
    /// Add* calls must be added again after every canvas reset.
    /// </summary>
    Task AddVideoAsync(AddVideoRequest request, CancellationToken cancellationToken = default);

    /// <summary>원격 소스 제자리 미디어 교체(dedup reload·carousel advance; visibility·위치·순서 보존).</summary>
    Task ReplaceMediaAsync(ReplaceMediaRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 전환 더블버퍼 선적재(다음 교체처 엔진 내부 프리로드): hidden 보조 image 소스에
    /// 로드+PLAY해 VRAM 샘플을 워밍업한다. 교체 트랙·씬 트리·출력에 일절 무관(기존 HideAfterMs 경로
    /// 깜빡 방지 회귀 0).
    /// </summary>
    Task PreloadMediaAsync(ReplaceMediaRequest request, CancellationToken cancellationToken = default);

    /// <summary>영상 루프 경계 시드 크로스페이드 아밍(SeekFirstConsumer 측정: 응급 트림=시각 speed-up, 워핑=타일 왜곡, 페이드=캔버스 전역 GPU 병목, 위치=부하무관 성립 → 경계 1~2루프만 마무리 traffic seek 1회, 핑퐁/16c영상/2.8ms throttle 완충 확인). 조건부 액션: 값 범위 밖·거부(mediaslot/1080p/카탈로그-소스명불일치)는 에러 없는 no-op — 호출부는 무조건 보내도 된다.</summary>
    Task SetLoopSeamAsync(string id, string path, int crossfadeMs, CancellationToken cancellationToken = default);

    /// <summary>
    /// Soft swap of the avatar's media in place (no scene rebuild): the source restarts its media with the
    /// given play order, loop crossfade and filters. Visibility, transform and order stay as they were.
    /// </summary>
    Task SoftSwapAvatarMediaSourcesAsync(SoftSwapMediaPlaylistRequest request, CancellationToken cancellationToken = default);

    Task AddImageAsync(AddImageRequest request, CancellationToken cancellationToken = default);

    Task AddColorAsync(AddColorRequest request, CancellationToken cancellationToken = default);

    Task AddTextAsync(AddTextRequest request, CancellationToken cancellationToken = default);

    Task AddAudioAsync(AddAudioRequest request, CancellationToken cancellationToken = default);

    /// <summary>마이크/시스템 오디오(wasapi). 방송자 PC 추출 → 송출 믹스. kind 계열 소스, volMeter+볼륨 자동.</summary>
    Task AddAudioInputAsync(AddAudioInputRequest request, CancellationToken cancellationToken = default);

    /// <summary>캠(DirectShow). 방송자 PC 캡처 영상. xkit /host 스튜디오 m-cam·m-mirror 경로.</summary>
    Task AddCameraAsync(AddCameraRequest request, CancellationToken cancellationToken = default);

    /// <summary>캠 장치 열거(추가할 물리 장치 선택 UI용). 비디오 캡처 장치(이름 오름차순).</summary>
    Task<IReadOnlyList<CameraDevice>> ListCamerasAsync(CancellationToken cancellationToken = default);

    Task SetChromaKeyAsync(ChromaKeyRequest request, CancellationToken cancellationToken = default);

    Task SetVideoFiltersAsync(VideoFiltersRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 소스 캔버스 상태 갱신. cover = crop(비율 유지, 언와프 ShaderFill.Fit cover 미러).
    /// 각 항목 독립(null 건너뜀) — 속성 핸들러는 조각별로 호출.
    /// </summary>
    Task LayoutSourceAsync(LayoutSourceRequest request, CancellationToken cancellationToken = default);

    /// <summary>item transform trio 세터(caster-core transformCore 분할 포팅). x/y=좌상단, bounds=박스.</summary>
    Task SetTransformAsync(SetTransformRequest request, CancellationToken cancellationToken = default);

    /// <summary>항상 전체 씬 아이템 순서 배열(backstack front 우선). 비관용 id 건너뜀.</summary>
    Task SetOrderAsync(SetOrderRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Use the same source id that the Add* requests registered. This is a command and returns
    /// nothing, so any confirmation comes from a get* or list* read.
    /// </summary>
    Task RemoveSourceAsync(string sourceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Playback progress is not returned here. Read it back through GetMediaStateAsync.
    /// </summary>
    Task PlayAsync(string sourceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mute is a separate flag from the level set by SetVolumeAsync. Only the level can be read
    /// back, through GetVolumeAsync.
    /// </summary>
    Task SetMutedAsync(string sourceId, bool muted, CancellationToken cancellationToken = default);

    /// <summary>오디오 볼륨(0..1, obs_fader 선형길이, 서브프레임 즉시). 미지원 소스·mediaslot=false.</summary>
    Task SetVolumeAsync(string sourceId, double volume, CancellationToken cancellationToken = default);

    /// <summary>오디오 볼륨 조회(볼륨미터 스냅샷, 비사전기록 전용: 에러/값없음 → null).</summary>
    Task<AudioVolumeState?> GetVolumeAsync(string sourceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// ReplaceMediaAsync keeps whatever visibility this sets, so swapping the media does not need a
    /// second call.
    /// </summary>
    Task SetVisibleAsync(string sourceId, bool visible, CancellationToken cancellationToken = default);

    /// <summary>미디어 소스 진행 상태 조회(하네스 probe용, cast 기록도 겸하는 MediaState 에벤트를 읽기 전용으로 수신).</summary>
    Task<MediaState?> GetMediaStateAsync(string sourceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The request is optional and the result is nullable, so callers must check for a missing
    /// frame before use.
    /// </summary>
    Task<PreviewFrame?> GetPreviewFrameAsync(PreviewFrameRequest? request = null, CancellationToken cancellationToken = default);

    /// <summary>CEF 본진입 zero-copy: 엔진 공유 텍스처 NT 핸들(DXGI_SHARED_NT_HANDLE 두 장, DXGI_FORMAT_R8G8B8A8_UNORM=28, Windows 전용 목적명). 다이리: screen 스트림 1.91ms / average 3.43ms(3회 평균 3.43ms, 윈도우 mean 7.49ms 대비 ~2.2배, 동엔진·동조건 AB); 기대 효과는 캔버스 크기(새로고침 lavapipe 감산 상관 측정, 해상도·경로 동일 → 결과 불변: 1080p 리사이즈 베이스 6.40ms→12.60ms, 2160p DPR 캔버스 6.557ms→12.851ms →supersede 근거 +6.043ms×2=+12.086ms, 해법: 1080p+resize-css-id).</summary>
    Task<PreviewFrame?> GetPreviewSharedHandleAsync(CancellationToken cancellationToken = default);

    Task ConfigureStreamAsync(StreamOutputRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// This is a command and returns no state. Whether the stream is live can only be read through
    /// GetStreamHealthAsync.
    /// </summary>
    Task StartStreamAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This stops only the stream output. Closing the bridge stream is the separate DisconnectAsync
    /// call, which keeps the engine alive.
    /// </summary>
    Task StopStreamAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A null result carries no health data, so callers should not read it as a healthy stream.
    /// </summary>
    Task<StreamHealth?> GetStreamHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>소스 네이티브 크기(크롭 없는 베이스). 미발견·미등록 → (0,0).</summary>
    Task<(int Width, int Height)> GetSourceSizeAsync(string sourceId, CancellationToken cancellationToken = default) =>
        Task.FromResult((0, 0));

    /// <summary>소스 애니메이션 적용(0프레임 무블록 계약). 빈 픽셀·잘못된 스냅샷 → 검증 실패.</summary>
    Task AnimateAsync(SourceAnimateRequest request, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>소스별 트리거.</summary>
    Task TriggerAnimationAsync(string sourceId, string kind, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>소스별 일시정지.</summary>
    Task PauseAnimationAsync(string sourceId, bool paused, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>셰이더 텍스트 모션 런타임 튜닝(모션 진폭/속도/방향, 컬러 모드/속도/색1/색2, 리스타트).</summary>
    Task SetTextMotionAsync(TextMotionRequest request, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>애니메이션 틱 원격계측 스냅샷(스트레스 계측뷰). 업그레이드/실패 시 null.</summary>
    Task<AnimationStats?> GetAnimationStatsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<AnimationStats?>(new AnimationStats(0, 0, false, 0, 0, 0));

    /// <summary>GFX 숫자 줄마름(count-up). 새 val mid-flight면 재목표+리베이스, 끝나면 최신 값 적기 재개. 약속 연기: 값=값/max 소스 대상(empty 채움소스는 closed 검증 거부·엔진 무작용).</summary>
    Task TextCountUpAsync(TextCountUpRequest request, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
