using System;

namespace WelroVex.Studio.ViewModels;

public sealed record StatTileVm(string Label, string Value, string Sub = "");

/// <summary>Một ô trong bộ lọc.</summary>
public sealed record AnalyticsFilterOption(Guid? Id, string Name)
{
    /// <summary>
    /// The filter list can show Name without an item template.
    /// </summary>
    public override string ToString() => Name;
}
