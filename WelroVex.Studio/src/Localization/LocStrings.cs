using System.ComponentModel;
using WelroVex.Studio.Domain.Localization;

namespace WelroVex.Studio.Localization;

/// <summary>
/// Localized strings for XAML bindings: <c>{Binding L[Shell_Theme]}</c>. When the culture
/// changes, every indexer binding is told to read again.
/// </summary>
public sealed class LocStrings : INotifyPropertyChanged
{
    /// <summary>The property name WPF listens to for indexer changes (Binding.IndexerName).</summary>
    private const string IndexerName = "Item[]";

    private readonly ILocalizer _localizer;

    public LocStrings(ILocalizer localizer)
    {
        _localizer = localizer;
        _localizer.CultureChanged += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(IndexerName));
    }

    public string this[string key] => _localizer[key];

    public event PropertyChangedEventHandler? PropertyChanged;
}
