namespace WelroVex.Studio.Domain.Host;

/// <summary>One step of the clip cycle: the clip to play, its slot and product, whether it carries
/// voice, the phase it resumes (-1 for none), the intros since the last reply, and its round.</summary>
public sealed record CycleStep(
    string Path,
    CycleSlot Slot,
    Guid ProductId,
    bool CarriesVoice = false,
    int Resume = -1,
    int IntrosSinceReply = RoleCyclePlanner.NoReplyYet,
    int[] Round = null);
