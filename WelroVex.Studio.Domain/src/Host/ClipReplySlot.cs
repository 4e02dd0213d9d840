namespace WelroVex.Studio.Domain.Host;

/// <summary>Which kind of clip a <see cref="ClipReplyStep"/> plays in the product cycle.</summary>
public enum ClipReplySlot
{
    Intro,
    Transition,
    ReplyOpen,
    SwitchOpen,
    Reply,
    Welcome,
    Product,
    Recommend,
    WaitingOnAir,
    WaitingCrossfade,
}

/// <summary>The reply clip group a comment is answered with (kinds reply_general, reply_promo, reply_ai).</summary>
public enum ClipReplyGroup
{
    General,
    Promo,
    Ai,
    Question,
    Faq,
    Khuyenmai,
    Hoi,
}

/// <summary>Role of a clip in the lipsync role cycle (M opening, G intro, T answer, N bridge, C assistant, H put-down).</summary>
public enum CycleSlot
{
    Opening,
    Intro,
    Answer,
    AnswerBridge,
    Assistant,
    AssistantBridge,
    PutDown,
    PresentProduct,
    CloseAnswered,
    CloseAssistant,
    ProductPause,
    Video,
}

/// <summary>Whether a diagram lane belongs to one product or is shared by all of them.</summary>
public enum DiagramScope
{
    Product,
    Shared,
    Main,
    SharedOverlay,
}
