/*
 * View models for product language tabs, each with a code, a label and an observable active flag,
 * plus a plain code/label option record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ProductLanguageTabVm : ObservableObject
{
    public ProductLanguageTabVm(string code, string label, bool isBase)
    {
        Code = code;
        IsBase = isBase;
        // The base-language tab gets a fixed suffix after its label, while other tabs show the
        // label unchanged.
        Label = isBase ? $"{label} · gốc" : label;
    }

    public string Code { get; }

    public bool IsBase { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isActive;
}

public sealed record ProductLanguageOptionVm(string Code, string Label);
