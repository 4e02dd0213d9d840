/*
 * Presentation properties for the avatar script editor. Labels, hints and kind options switch
 * between lip-sync and video mode based on CreateAvatarMode. It also holds the collections behind
 * the lip-sync video, script line, voice and product pickers.
 */
using System.Collections.ObjectModel;
using System.Linq;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ShellViewModel
{
	public IReadOnlyList<AvatarModeOption> AvatarModeOptions { get; } = new[]
	{
		new AvatarModeOption(AvatarModeVideo, "Dạng đêm tiêu chuẩn"),
		new AvatarModeOption(AvatarModeLipsync, "Chế độ nhép miệng")
	};

	/// <summary>
	/// Only the lip-sync value counts as lip-sync; any other mode counts as video.
	/// </summary>
	public bool IsLipsyncAvatar => CreateAvatarMode == AvatarModeLipsync;
	public bool IsVideoAvatar => !IsLipsyncAvatar;

	public string CreateAvatarModeLabel =>
		IsLipsyncAvatar ? "Nhép miệng · Giọng đọc" : "Video sản phẩm";

	public ObservableCollection<CreateAvatarMediaItemVm> LipsyncVideos { get; } = new();
	public ObservableCollection<AvatarScriptLineVm> AvatarScriptLines { get; } = new();
	public ObservableCollection<ApiAiVoice> AvatarScriptVoiceOptions { get; } = new();
	public ObservableCollection<ClipProductOption> AvatarScriptLineProductOptions { get; } = new();

	public IReadOnlyList<ClipKindOption> AvatarVideoKindOptions =>
		IsLipsyncAvatar ? LipsyncKindOptionList : ClipKindOptions;

	public bool ShowAvatarScriptLineDetail => SelectedAvatarScriptLine is not null;
	public bool HasAvatarScriptLines => AvatarScriptLines.Count > 0;
	public bool HasLipsyncVideos => LipsyncVideos.Count > 0;
	/// <summary>
	/// Editing is blocked while a script operation is busy.
	/// </summary>
	public bool CanEditAvatarScript => CanEditAvatarBindings && !AvatarScriptBusy;

	public string UnassignedHintTitle => IsLipsyncAvatar ? "Câu chung" : "Video chưa gán sản phẩm";

	public string UnassignedHintText =>
		IsLipsyncAvatar
			? "Câu không thuộc sản phẩm nào: chào khách, kêu gọi theo dõi, giới thiệu shop… Được đọc trước các câu của sản phẩm."
			: "Chọn từng video và chọn sản phẩm ở đây. Khách hỏi sản phẩm nào, avatar sẽ phát video của sản phẩm đó.";

	/// <summary>
	/// Counts AI lines that have non-blank text but still need a voice.
	/// </summary>
	public int AvatarScriptLinesNeedingVoice =>
		AvatarScriptLines.Count(l => l.IsAi && l.NeedsVoice && !string.IsNullOrWhiteSpace(l.Text));
}
