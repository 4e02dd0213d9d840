/*
 * Pairs a fixed URL with a selection flag that starts true and raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ProductTvcPickVm : ObservableObject
{
    public ProductTvcPickVm(string url)
    {
        Url = url;
        _isSelected = true;
    }

    public string Url { get; }

    /// <summary>
    /// The toolkit generates a public IsSelected property from this field that notifies bound
    /// views.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
