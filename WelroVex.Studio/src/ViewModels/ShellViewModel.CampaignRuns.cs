/*
 * Switches the analytics view to the runs tab filtered to one campaign card, and shortens text to
 * a length limit with an ellipsis.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Voice;


namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    [RelayCommand]
    private void OpenCampaignRuns(LiveCampaignCardVm? card)
    {
        if (card is null) return;
        // Chuyển thẳng sang Tương tác › Lượt chốt của đúng campaign đó.
        AnalyticsTab = "runs";
        // If no filter has the card's campaign id, the current filter stays selected.
        SelectedAnalyticsCampaignFilter =
            AnalyticsCampaignFilters.FirstOrDefault(f => f.Id == card.Campaign.Id)
            ?? SelectedAnalyticsCampaignFilter;
    }

    private static string Cut(string? text, int max)
    {
        text = (text ?? "").Trim();
        // Example: Cut("  abcdef ", 3) trims to "abcdef" and returns "abc…", one character longer
        // than max.
        return text.Length > max ? text[..max] + "…" : text;
    }
}
