/*
 * Pairs a fixed session id and title with an observable checked flag for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed partial class CampaignSessionChoiceVm(string id, string title, bool isChecked) : ObservableObject
{
    public string Id { get; } = id;

    public string Title { get; } = title;

    [ObservableProperty] private bool _isChecked = isChecked;
}
