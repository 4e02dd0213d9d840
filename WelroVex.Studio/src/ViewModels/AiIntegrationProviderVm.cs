/*
 * Holds one AI provider's entry in the integration settings: fixed identity fields, an editable
 * API key and a test status. The test itself is the delegate passed in. It receives this instance,
 * so it can set IsTesting, StatusText and StatusKind, while the class runs it and exposes the
 * status as flags.
 */
using System;
using WelroVex.Studio.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelroVex.Studio.ViewModels;

public sealed partial class AiIntegrationProviderVm : ObservableObject
{
    private readonly Func<AiIntegrationProviderVm, CancellationToken, Task> _testAsync;

    [ObservablePropertyAttribute] private string _apiKey = "";
    [ObservablePropertyAttribute] private bool _isTesting;
    [ObservablePropertyAttribute] private string _statusText = "";
    [ObservablePropertyAttribute] private string _statusKind = "idle";

    public AiIntegrationProviderVm(
        string id,
        AiProviderCategory category,
        string displayName,
        string hint,
        Func<AiIntegrationProviderVm, CancellationToken, Task> testAsync)
    {
        Id = id;
        Category = category;
        DisplayName = displayName;
        Hint = hint;
        _testAsync = testAsync;
        StatusText = "Chưa kiểm tra";
        StatusKind = "idle";
    }

    public string Id { get; }
    public AiProviderCategory Category { get; }
    public string DisplayName { get; }
    public string Hint { get; }

    /// <summary>
    /// StatusKind is a plain string compared exactly, so "idle" or any other value leaves all three
    /// flags false.
    /// </summary>
    public bool IsOk => string.Equals(StatusKind, "ok", StringComparison.Ordinal);
    public bool IsFail => string.Equals(StatusKind, "fail", StringComparison.Ordinal);
    public bool IsChecking => string.Equals(StatusKind, "checking", StringComparison.Ordinal);

    /// <summary>
    /// Generated properties notify only for themselves, so the derived flags are raised here
    /// whenever StatusKind changes.
    /// </summary>
    partial void OnStatusKindChanged(string value)
    {
        OnPropertyChanged(nameof(IsOk));
        OnPropertyChanged(nameof(IsFail));
        OnPropertyChanged(nameof(IsChecking));
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestAsync()
    {
        // Guards against re-entry even when the command's CanExecute state is stale.
        if (IsTesting) return;
        await _testAsync(this, CancellationToken.None).ConfigureAwait(true);
    }

    private bool CanTest() => !IsTesting;

    /// <summary>
    /// Setting IsTesting does not refresh the command on its own. Callers invoke this after
    /// changing IsTesting, so that the test button enables or disables.
    /// </summary>
    public void NotifyTestCanExecute() => TestCommand.NotifyCanExecuteChanged();
}
