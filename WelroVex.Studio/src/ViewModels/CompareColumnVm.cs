using System.Collections.Generic;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// One column in a comparison chart: <see cref="Header"/> / <see cref="Sub"/> are the
/// two header lines, <see cref="BrushKey"/> the theme brush this column uses, and
/// <see cref="Values"/> the display values the renderer draws against this column.
/// </summary>
public sealed record CompareColumnVm(string Header, string Sub, string BrushKey, IReadOnlyList<string> Values);
