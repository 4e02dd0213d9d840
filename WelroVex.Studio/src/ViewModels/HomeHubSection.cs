namespace WelroVex.Studio.ViewModels;

/// <summary>The section shown in the signed-in home hub.</summary>
public enum HomeHubSection
{
    Home,
    Sessions,
    Scripts,
    Avatars,
    Products,
    Voices,
    Analytics,
    AiStudio,

    /// <summary>A web page opened inside the hub.</summary>
    WebPage,
}
