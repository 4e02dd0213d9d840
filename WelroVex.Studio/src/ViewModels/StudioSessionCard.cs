namespace WelroVex.Studio.ViewModels;

/// <summary>A studio session picked for export as a session pack.</summary>
/// <param name="Id">Studio session id on the backend.</param>
/// <param name="Title">Session title, written into the pack.</param>
/// <param name="IsPortrait">True for a 9:16 session.</param>
public sealed record StudioSessionCard(string Id, string Title, bool IsPortrait);
