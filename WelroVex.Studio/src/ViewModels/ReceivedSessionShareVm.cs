/*
 * Wraps received share info as display text: a sender label and a detail line giving the size in
 * MB, the local send time, the expiry and an optional note.
 */
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed class ReceivedSessionShareVm
{
    public ReceivedSessionShareVm(SessionShareInfo info) => Info = info;

    public SessionShareInfo Info { get; }
    public Guid Id => Info.Id;
    public string Title => Info.Title;
    public string FromLabel => "Từ " + Info.FromName;
    public string DetailLabel => $"{Info.SizeBytes / 1_048_576.0:0.#} MB · gửi {Info.CreatedUtc.ToLocalTime():dd/MM HH:mm} · hết hạn {Info.ExpiresUtc.ToLocalTime():dd/MM}" + (string.IsNullOrWhiteSpace(Info.Note) ? "" : " · " + Info.Note);
}
