namespace WelroVex.Studio.ViewModels;

/// <summary>1 đoạn kịch bản — code video + nội dung text (transcript của video) + chủ đề nói
/// (topics) + trạng thái có video composited chưa.</summary>
public sealed class AvatarScriptStepVm
{
    public required string Code { get; init; }
    public string Label { get; init; } = "";
    public string Transcript { get; init; } = "";
    public IReadOnlyList<string> Topics { get; init; } = Array.Empty<string>();
    public string Duration { get; init; } = "";
    public bool IsMissing { get; init; }
    public CreateAvatarMediaItemVm? Video { get; init; }

    public bool HasTranscript => Transcript.Length > 0;
    /// <summary>
    /// Missing steps never show the "no transcript" state. Only a present step with empty text
    /// does.
    /// </summary>
    public bool ShowNoTranscript => !IsMissing && Transcript.Length == 0;
    public bool HasTopics => Topics.Count > 0;
    /// <summary>Quote hiển thị: missing lấy nguyên Transcript, còn lại đặt trong ngoặc kép.</summary>
    public string Quote => HasTranscript ? (IsMissing ? Transcript : "“" + Transcript + "”") : "";
}

/// <summary>Nhóm video của 1 sản phẩm để QA theo sản phẩm.</summary>
public sealed class AvatarScriptProductVm
{
    public required string Name { get; init; }
    public string? ImageUrl { get; init; }
    public string Summary { get; init; } = "";
    public string MissingLabel { get; init; } = "";
    public IReadOnlyList<AvatarScriptStepVm> MainSteps { get; init; } = Array.Empty<AvatarScriptStepVm>();
    public IReadOnlyList<AvatarScriptStepVm> ReplySteps { get; init; } = Array.Empty<AvatarScriptStepVm>();
    public IReadOnlyList<AvatarScriptStepVm> IdleSteps { get; init; } = Array.Empty<AvatarScriptStepVm>();
    public string ReplyHint { get; init; } = "";

    /// <summary>
    /// Unlike HasMissing, a whitespace-only ImageUrl counts as no image.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
    /// <summary>
    /// Any non-empty MissingLabel counts as missing, even whitespace only. IsComplete is always its
    /// inverse.
    /// </summary>
    public bool HasMissing => MissingLabel.Length > 0;
    public bool IsComplete => !HasMissing;
    public bool HasReplySteps => ReplySteps.Count > 0;
    public bool HasIdleSteps => IdleSteps.Count > 0;
}
