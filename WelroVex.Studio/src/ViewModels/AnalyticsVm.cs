using System;

namespace WelroVex.Studio.ViewModels;

public sealed record StatTileVm(string Label, string Value, string Sub = "");

/// <summary>Một ô trong bộ lọc.</summary>
public sealed record AnalyticsFilterOption(Guid? Id, string Name)
{
    /// <summary>The run list's "every run" filter, the first entry RebuildCampaignFilters adds.</summary>
    public static AnalyticsFilterOption All { get; } = new(null, "Tất cả buổi live");

    /// <summary>A run's "no campaign" choice, the first entry of RunCampaignOptions.</summary>
    public static AnalyticsFilterOption None { get; } = new(null, "Không thuộc chiến dịch");

    /// <summary>
    /// The filter list can show Name without an item template.
    /// </summary>
    public override string ToString() => Name;
}
