namespace WelroVex.Studio.ViewModels;

/// <summary>
/// One swatch + caption pair under a chart. Label is the caption;
/// BrushKey is a DynamicResource key resolved at bind time so theme changes
/// flow through without a rebuild.
/// </summary>
public sealed record ChartLegendVm(string Label, string BrushKey);
