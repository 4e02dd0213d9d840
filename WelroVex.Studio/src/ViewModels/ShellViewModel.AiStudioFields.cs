/*
 * Holds the bindable state for the AI settings page, the AI live room, the AI studio product
 * brief, the audio console and the avatar script tools of the shell view model. Each
 * [ObservableProperty] field makes the CommunityToolkit source generator emit a public property,
 * named without the underscore and with a capital first letter, that raises PropertyChanged. Code
 * must therefore assign the generated property, such as IsTestingAllAiKeys, rather than the field,
 * or bound views will not refresh.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Sockets;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Services;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The string defaults here are initial display text for buttons and category labels, and each
    /// can be replaced at runtime through its generated property.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _settingsAiTestAllLabel = "测试全部";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _settingsAiCategoryText = "文本";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _settingsAiCategoryImage = "生图";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _settingsAiCategoryVideo = "视频";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _settingsAiCategoryAudio = "声音";
    /// <summary>
    /// Starts false, since bool fields default to false when no initializer is given.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _isTestingAllAiKeys;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _aiLiveRoomStatus = "还没有直播间话术，请在设置中生成。";
    /// <summary>
    /// Null until a live room view model is assigned, so bindings to its members must tolerate
    /// null.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] AiLiveRoomViewModel? _aiLiveRoom;

    // AI 工厂: 商品资料
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] ProductBriefVm? _aiStudioProductBrief;
    /// <summary>
    /// Kept separate from the brief itself, so the panel can be hidden while a brief object still
    /// exists.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _showAiStudioProductBrief;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _aiStudioAnalyzing;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _aiStudioBriefSaveLabel = "保存资料";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _aiStudioAddMediaLabel = "添加图片/视频";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _aiStudioGenerateScriptLabel = "生成话术";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _aiStudioCopyScriptLabel = "复制话术";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _aiStudioApplyKnowledgeLabel = "应用到真人知识库";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _aiStudioMediaEmptyHint = "还没有检视图或样例视频。保存一张产品图，效果会清楚很多。";
    // 音频控制台
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _audioMixerLabel = "直播失败，已降级为文本话术模式。";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _audioMuteLabel = "静音";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _audioUnmuteLabel = "取消静音";
    /// <summary>
    /// Starts as an empty string rather than null, so bound text shows nothing until diagnostics
    /// are written.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _audioDiagText = "";
    // Avatar mode chooser: user picks how to proceed (digital human / human avatar)
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _showAvatarModeChooser;
    // Avatar script line picker for clickable voice/product config
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _createAvatarMode = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] AvatarScriptLineVm? _selectedAvatarScriptLine;

    /// <summary>
    /// Built with named record arguments, and only Name is non-empty, so this default voice carries
    /// no code.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] ApiAiVoice _avatarScriptVoice = new(Code: "", Name: "晓晓", Gender: "", Region: "");
    /// <summary>
    /// Null means no voice is chosen for the selected script line.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] ApiAiVoice? _selectedLineVoice;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] ClipProductOption? _selectedLineProduct;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _avatarScriptBusy;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _avatarScriptStatus = "新建真人演员后，选音色 → 生成脚本 → 生成图片 → 训练";

    // Script audio playback state
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _isScriptAudioPlaying;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _showAvatarPickerModal;

    /// <summary>
    /// Starts false, like the other busy flags in this file.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _avatarPickerBusy;
}
