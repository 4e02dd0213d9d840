namespace WelroVex.Studio.ViewModels;

/// <summary>Kind of a layer in the studio scene list (SceneLayerVm).</summary>
public enum SceneLayerKind
{
    Background,
    Avatar,
    Decor,
    Text,
    Frame,
    Camera,
}

/// <summary>Source of an audio-mixer channel (AudioChannelVm).</summary>
public enum AudioChannelKind
{
    Mic,
    Avatar,
    Decor,
    Tts,
}

/// <summary>Which figure a home stat chip shows (HomeStatChipVm).</summary>
public enum HomeStatKind
{
    Sessions,
    Credits,
    Plan,
    LastLive,
}

/// <summary>Orientation filter of the home lists (HomeAspectFilterOption).</summary>
public enum HomeAspectFilter
{
    All,
    Portrait,
    Landscape,
}

/// <summary>Step of the plan checkout window: plan list, payment, done.</summary>
public enum CheckoutStep
{
    Plans,
    Payment,
    Success,
}

/// <summary>Answer of an in-app confirm card: nothing yet, the primary or secondary button, or cancel.</summary>
public enum StudioConfirmResult
{
    None,
    Primary,
    Secondary,
    Cancel,
}

/// <summary>Step of the AI live room: product source, review of what was read, live plan.</summary>
public enum AiLiveRoomStep
{
    Source,
    Review,
    Plan,
}

/// <summary>Reads a web page in an in-app browser, and shows it to the user to sign in to the site.</summary>
public interface IInAppPageReader
{
    Task<InAppPage> LoadAndReadAsync(string url, CancellationToken ct = default);

    Task<bool> ShowForLoginAsync(string url);
}
