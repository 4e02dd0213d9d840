/*
 * Immutable set of picture adjustments for a script video, where zero, empty strings and full
 * opacity mean no change. IsNeutral tests all of them at once, and None is the shared default
 * instance.
 */
namespace WelroVex.Studio.Domain.ModeA;

/// <summary>Colour correction, crop and tint applied to a script video.</summary>
public sealed record VideoFilterSettings
{
    public double Gamma { get; init; }
    public double Contrast { get; init; }
    public double Brightness { get; init; }
    public double Saturation { get; init; }
    public double HueShift { get; init; }
    public double Sharpness { get; init; }
    /// <summary>
    /// A LUT path alone does not break neutrality; LutAmount must also be above zero.
    /// </summary>
    public string LutPath { get; init; } = "";
    public double LutAmount { get; init; } = 1.0;
    public int CropLeft { get; init; }
    public int CropTop { get; init; }
    public int CropRight { get; init; }
    public int CropBottom { get; init; }
    /// <summary>
    /// Only values below 1 count as a change; anything 1 or above is treated as neutral.
    /// </summary>
    public double Opacity { get; init; } = 1.0;
    public string ColorMultiply { get; init; } = "";
    public string ColorAdd { get; init; } = "";
    public bool Cover { get; init; }

    /// <summary>True when no setting changes the picture.</summary>
    public bool IsNeutral =>
        Gamma == 0 && Contrast == 0 && Brightness == 0 && Saturation == 0 && HueShift == 0 && Sharpness == 0
        && (string.IsNullOrEmpty(LutPath) || LutAmount <= 0)
        && CropLeft == 0 && CropTop == 0 && CropRight == 0 && CropBottom == 0
        && Opacity >= 1
        && string.IsNullOrEmpty(ColorMultiply) && string.IsNullOrEmpty(ColorAdd)
        && !Cover;

    /// <summary>
    /// Because this is a record, variants can be derived from None with a with-expression without
    /// altering the shared instance.
    /// </summary>
    public static VideoFilterSettings None { get; } = new();
}
