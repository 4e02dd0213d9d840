using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Domain.Library;

/// <summary>Một lớp trang trí trên trình điều khiển: IsBackground là ảnh nền, ngược lại là lớp trang trí thường.</summary>
public sealed class RemoteStudioDecorLayer
{
    public string AssetId { get; set; } = "";
    public bool IsBackground { get; set; }
    public string DisplayName { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Visible { get; set; } = true;
    /// <summary>
    /// The default box runs from 0.68 to 0.96 on both axes, so it ends inside the right and bottom
    /// edges.
    /// </summary>
    public double NormX { get; set; } = 0.68;
    public double NormY { get; set; } = 0.68;
    public double NormW { get; set; } = 0.28;
    public double NormH { get; set; } = 0.28;
    public double Opacity { get; set; } = 1.0;
    public string FitMode { get; set; } = "free";
    public int FitScalePercent { get; set; } = 100;
    public string LocalId { get; set; } = "";
}
