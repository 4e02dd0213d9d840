/*
 * Immutable chart data records: lines group points under a brush key and label, and markers tag
 * times.
 */
using System.Windows;

namespace WelroVex.Studio.Controls;

/// <summary>已解析的图表点（分析页 / 浮层共用）。</summary>
public sealed record ChartPoint(double T, double V);

public sealed record ChartLine(IReadOnlyList<ChartPoint> Points, string BrushKey, string Label);

public sealed record ChartMarker(double T, string Kind, string Label);
