/*
 * Turns a voice line into a display row, copying its id and text and mapping its source code to a
 * label.
 */
using WelroVex.Studio.Domain.Voice;

namespace WelroVex.Studio.ViewModels;

/// <summary>Một dòng chèn nhanh/kịch bản/sản phẩm.</summary>
public sealed class VoiceInsertVm
{
    public VoiceInsertVm(VoiceLine line)
    {
        Id = line.Id;
        Text = line.Text;
        // Any source other than "reply" or "seller", including null, shows as the script label.
        SourceLabel = line.Source switch
        {
            "reply" => "Trả lời AI",
            "seller" => "Bạn chèn",
            _ => "Kịch bản"
        };
    }

    public string Id { get; }
    public string Text { get; }
    public string SourceLabel { get; }
}
