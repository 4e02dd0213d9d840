namespace WelroVex.Studio.ViewModels;

/// <summary>
/// One row in the Logs page's Source / Capture filter dropdown: a stable <see cref="Key"/>
/// to match against and the display <see cref="Name"/> shown in the popup.
/// </summary>
public sealed record LogFilterOption(string Key, string Name)
{
    /// <summary>The run log's starting filter: comments and the replies to them.</summary>
    public static LogFilterOption Default { get; } = new("talk", "Comment & trả lời");

    /// <summary>
    /// Replaces the record's generated member listing, so bound controls display only Name.
    /// </summary>
    public override string ToString() => Name;
}
