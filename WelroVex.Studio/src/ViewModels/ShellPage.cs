namespace WelroVex.Studio.ViewModels;

/// <summary>The page the main window shows.</summary>
public enum ShellPage
{
    /// <summary>Start-up screen, shown until the saved sign-in has been checked.</summary>
    Splash,

    /// <summary>Guest page while signed out, home hub once signed in.</summary>
    Home,

    /// <summary>The live studio of the selected session.</summary>
    Studio,
}
