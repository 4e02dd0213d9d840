/*
 * View model types for the home page: layer options, dynamic token rows, onboarding checklist
 * steps and voice library groups. Each value is set at construction or by an object initializer
 * and never changes afterwards. Every other property is computed from those stored values each
 * time it is read.
 */
using WelroVex.Studio.Controls;
using System.Collections.Generic;

namespace WelroVex.Studio.ViewModels;

public sealed record LayerOption(string Code, string Label)
{
    /// <summary>
    /// Returning Label means any text display of the option shows its label instead of the record's
    /// default listing of its members.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record DynamicTokenRow(string Code, string Label, string Value)
{
    /// <summary>
    /// Wraps Code in braces, so Code "name" gives the token "{name}".
    /// </summary>
    public string Token => "{" + Code + "}";
    public bool HasValue => !string.IsNullOrWhiteSpace(Value);
}

/// <summary>Một bước trong checklist khởi đầu nhanh ở trang chủ.</summary>
public sealed class HomeOnboardingStepVm
{
    public HomeOnboardingStepVm(
        string key,
        int number,
        string title,
        string description,
        string actionLabel)
    {
        Key = key;
        Number = number;
        Title = title;
        Description = description;
        ActionLabel = actionLabel;
        // StateText starts empty and is replaced only by an object initializer.
        StateText = "";
    }

    public string Key { get; }
    public int Number { get; }
    public string Title { get; }
    public string Description { get; }
    public string ActionLabel { get; }
    public bool IsDone { get; init; }
    public bool IsNext { get; init; }
    /// <summary>
    /// True only when neither flag is set. Nothing here stops IsDone and IsNext from both being
    /// true.
    /// </summary>
    public bool IsTodo => !IsDone && !IsNext;
    public bool IsLast { get; init; }
    public string StateText { get; init; }
    public string Icon { get; init; } = "CheckboxBlankCircleOutline";
    public System.Windows.Media.Brush Accent { get; init; } = System.Windows.Media.Brushes.HotPink;
    /// <summary>
    /// Shows a check mark once the step is done. Otherwise it shows the number formatted with the
    /// invariant culture, so 3 becomes "3".
    /// </summary>
    public string Badge => IsDone ? "✓" : Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Một nhóm giọng trong thư viện.</summary>
public sealed class HomeVoiceGroupVm
{
    public HomeVoiceGroupVm(string name, IReadOnlyList<HomeVoiceSampleVm> voices)
    {
        Name = name;
        Voices = voices;
    }

    public string Name { get; }
    public IReadOnlyList<HomeVoiceSampleVm> Voices { get; }
    /// <summary>
    /// Appends the voice count, so a group "Nam" with 4 voices reads "Nam (4)".
    /// </summary>
    public string Header => $"{Name} ({Voices.Count})";
}
