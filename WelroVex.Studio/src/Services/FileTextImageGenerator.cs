namespace WelroVex.Studio.Services;

/// <summary>Layout rules of text rendered to image files for text layers.</summary>
public static class FileTextImageGenerator
{
    /// <summary>Line pitch as a multiple of the font size.</summary>
    public const double LineHeightFactor = 1.25;
}
