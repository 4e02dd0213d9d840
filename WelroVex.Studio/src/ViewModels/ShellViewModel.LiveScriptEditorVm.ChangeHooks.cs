/*
 * Partial-method hooks that the MVVM toolkit calls after the editor's generated observable
 * properties change, plus a few more such properties. Most hooks re-raise PropertyChanged for
 * computed properties that read the changed value, so bindings refresh together. Reply, voice and
 * play-order changes also refresh the answer setup; play-order changes refresh the template, and
 * also the diagram for video. Video and tab selection keep IsSelected flags in step, and a video
 * selection outside the playing group ends play-all.
 */
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Infrastructure;
using WelroVex.Studio.Services;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        /// <summary>
        /// Answer setup is refreshed here only when the play order is clip reply.
        /// </summary>
        partial void OnReplyModeChanged(string value)
        {
            OnPropertyChanged(nameof(ReplyIsManual));
            OnPropertyChanged(nameof(ReplyIsAuto));
            if (OrderIsClipReply)
            {
                NotifyAnswerSetup();
            }
        }
        /// <summary>
        /// Defaults to true, so the play-flow guide is shown until the value is set to false.
        /// </summary>
        [ObservableProperty]
        private bool showPlayFlowGuide = true;
        partial void OnPlayOrderChanged(string value)
        {
            OnPropertyChanged(nameof(OrderIsSequential));
            OnPropertyChanged(nameof(OrderIsShuffle));
            OnPropertyChanged(nameof(OrderIsCycle));
            OnPropertyChanged(nameof(OrderIsClipReply));
            OnPropertyChanged(nameof(PlayOrderCaption));
            // Every play-order change refreshes the template and answer setup; the diagram is
            // rescheduled only for video.
            NotifyTemplate();
            NotifyAnswerSetup();
            if (IsVideo)
            {
                ScheduleDiagram();
            }
        }
        /// <summary>
        /// As with reply mode, auto-switch only affects answer setup in clip-reply order.
        /// </summary>
        partial void OnAutoSwitchClipChanged(bool value)
        {
            if (OrderIsClipReply)
            {
                NotifyAnswerSetup();
            }
        }
        partial void OnInsertVoiceNextClipChanged(bool value)
        {
            NotifyAnswerSetup();
        }
        partial void OnVoiceReplyModeChanged(string value)
        {
            OnPropertyChanged(nameof(LipsyncVoiceMode));
            NotifyAnswerSetup();
        }
        partial void OnVoiceReplyChanged(bool value)
        {
            OnPropertyChanged(nameof(VoiceReplyOff));
            OnPropertyChanged(nameof(LipsyncVoiceMode));
            OnPropertyChanged(nameof(VoiceReplyIsAuto));
        }
        partial void OnVoiceChanged(ApiAiVoice? oldValue, ApiAiVoice? newValue)
        {
            // No check runs while loading or while the voice is being reverted, and a cleared
            // voice (null) changes nothing.
            if (_loading || _revertingVoice || newValue is null)
            {
                return;
            }
            // Counts lines that already carry an AI voice with a different code, compared as
            // ApplyVoice does (blank is the default host voice, case ignored). Lines without an
            // AI voice never count, so an empty script applies the new voice at once.
            var conflicting = AllLines.Count(l => l.HasAiVoice && !UsesVoice(l, newValue.Code));
            if (conflicting == 0)
            {
                ApplyVoice(newValue);
            }
            else
            {
                // Not awaited: the hook returns at once while Voice already holds newValue.
                ConfirmVoiceChangeAsync(oldValue, newValue, conflicting);
            }
        }
        [RelayCommand]
        private void SetVoiceReply(string? mode)
        {
            // Only the exact string "auto" enables it; null, "Auto" or any other text gives "off".
            VoiceReplyMode = mode == "auto" ? "auto" : "off";
        }
        partial void OnAvatarChanged(LiveScriptAvatarChoiceVm? value)
        {
            // Marks the selected avatar and refreshes the avatar id, select key and library.
            MarkSelectedAvatar();
            OnPropertyChanged(nameof(AvatarId));
            OnPropertyChanged(nameof(AvatarSelectKey));
            NotifyLibrary();
        }
        partial void OnSelectedVideoChanged(CreateAvatarMediaItemVm? oldValue, CreateAvatarMediaItemVm? newValue)
        {
            if (oldValue is not null)
            {
                // Clearing the old flag before setting the new one leaves at most one of these two
                // videos marked.
                oldValue.IsSelected = false;
            }
            if (newValue is not null)
            {
                newValue.IsSelected = true;
            }
            OnPropertyChanged(nameof(HasSelectedVideo));
            OnPropertyChanged(nameof(SelectedVideoTitle));
            OnPropertyChanged(nameof(SelectedVideoMeta));
            OnPropertyChanged(nameof(PreviewCaption));
            OnPropertyChanged(nameof(SelectedVideoGroupName));
            OnPropertyChanged(nameof(ShowVideoInfo));
            OnPropertyChanged(nameof(ShowInfoEmpty));
            if (newValue is not null)
            {
                // Choosing a video clears the product info, so the panel switches from product to
                // video.
                InfoProduct = null;
            }
            // Copied once so the null check and Contains test see the same group.
            var play = _playAllGroup;
            if (play is not null && (newValue is null || !play.Videos.Contains(newValue)))
            {
                StopPlayAll();
            }
        }
        /// <summary>
        /// Each change re-raises the four panel-visibility properties that depend on it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowProductInfo))]
        [NotifyPropertyChangedFor(nameof(ShowVideoInfo))]
        [NotifyPropertyChangedFor(nameof(ShowInfoEmpty))]
        [NotifyPropertyChangedFor(nameof(ShowAvatarVideosInfo))]
        private ScriptProductInfoVm? infoProduct;
        partial void OnSelectedTabChanged(AvatarProductGroupVm? value)
        {
            foreach (var g in Groups)
            {
                // Reference equality: only the exact chosen group stays selected, and a null tab
                // deselects every group.
                g.IsSelected = ReferenceEquals(g, value);
            }
            NotifyTab();
        }
        partial void OnPlayingLineChanged(AvatarScriptLineVm? value)
        {
            OnPropertyChanged(nameof(PreviewCaption));
        }
        /// <summary>
        /// isLoading and isBusy notify the same three properties, so changing either flag updates
        /// IsWorking, CanEdit and CanRefreshFromServer.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWorking))]
        [NotifyPropertyChangedFor(nameof(CanEdit))]
        [NotifyPropertyChangedFor(nameof(CanRefreshFromServer))]
        private bool isLoading;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWorking))]
        [NotifyPropertyChangedFor(nameof(CanEdit))]
        [NotifyPropertyChangedFor(nameof(CanRefreshFromServer))]
        private bool isBusy;
        /// <summary>
        /// Refreshes the picker's open state, title and hint from the picked lane.
        /// </summary>
        partial void OnPickLaneChanged(DiagramLaneVm? value)
        {
            OnPropertyChanged(nameof(IsPickerOpen));
            OnPropertyChanged(nameof(PickTitle));
            OnPropertyChanged(nameof(PickHint));
        }
        /// <summary>
        /// Kept as text, default "20".
        /// </summary>
        [ObservableProperty]
        private string newAvatarAge = "20";
    }
}
