/*
 * Supplies the script editor's computed captions, summaries and warnings for the product/video
 * tabs, plus the commands that select, play, hide and reorder product groups and their clips. Most
 * text depends on the mode flags (IsVideo, IsLipsync) and on Groups, so every edit is followed by
 * a Notify* call that raises change events for the derived properties. Group playback is tracked
 * through _playAllGroup and that group's IsPlayingAll flag. StopPlayAll clears both, and the
 * playback commands call it before selecting a new clip. The Peek/Next pair then steps through the
 * visible clips of that group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        public bool HasSelectedVideo => SelectedVideo != null;

        /// <summary>
        /// True as soon as any group holds a video or a line; only when every group is empty does
        /// it fall back to whether AvatarVideos has items.
        /// </summary>
        public bool HasContent
        {
            get
            {
                if (!Groups.Any((AvatarProductGroupVm g) => g.Videos.Count > 0 || g.Lines.Count > 0))
                {
                    return AvatarVideos.Count > 0;
                }

                return true;
            }
        }

        public string ProductsCaption
        {
            get
            {
                if (!IsVideo)
                {
                    return "Mỗi sản phẩm có các câu thoại riêng, đọc bằng giọng AI của kịch bản.";
                }

                return "Mỗi sản phẩm phát các video của avatar đã gắn với nó. Xóa sản phẩm chỉ bỏ khỏi kịch bản này, avatar giữ nguyên.";
            }
        }

        public string ProductsSummary
        {
            get
            {
                // The unassigned group is left out of the product count, but its clips are still
                // added into the clip total below. For example, two products plus the unassigned
                // group holding 5 clips in all gives "Name · 2 sản phẩm · 5 clip".
                int productCount = Groups.Count((AvatarProductGroupVm g) => !g.IsUnassigned);
                if (IsLipsync)
                {
                    return $"{productCount} sản phẩm · {AllLines.Count()} câu";
                }

                if (Avatar == null)
                {
                    return "Chưa chọn avatar";
                }

                return $"{Avatar.Name} · {productCount} sản phẩm · {Groups.Sum((AvatarProductGroupVm g) => g.Videos.Count)} clip";
            }
        }

        public string ProductsTitle
        {
            get
            {
                if (!IsLipsync)
                {
                    return "Sản phẩm & video";
                }

                return "Sản phẩm & câu thoại";
            }
        }

        public string AddProductTip
        {
            get
            {
                if (!IsLipsync)
                {
                    return "Thêm sản phẩm từ kho — video của avatar đã gắn sản phẩm đó được thêm theo";
                }

                return "Thêm sản phẩm từ kho — mỗi sản phẩm có các câu thoại riêng";
            }
        }

        public string ProductsEmptyText
        {
            get
            {
                if (!IsLipsync)
                {
                    return "Chọn avatar ở khung bên trái — video của avatar được xếp theo sản phẩm đã gắn ở Avatar AI.";
                }

                return "Chưa có sản phẩm — bấm “+ Sản phẩm” để thêm từ kho.";
            }
        }

        public string AvatarFooterText
        {
            get
            {
                if (!IsLipsync)
                {
                    return "Đổi avatar sẽ làm mới bảng video.";
                }

                return "Video “Chờ” phát khi avatar im lặng, các video khác phát lặp khi đọc câu thoại. Đổi video ở Avatar AI.";
            }
        }

        public string TabTitle => SelectedTab?.Name ?? "";

        public bool TabIsProduct
        {
            get
            {
                // False both when no tab is selected and when the selected tab is the unassigned
                // group, so TabEmptyText shows the general-lines text in either case.
                AvatarProductGroupVm selectedTab = SelectedTab;
                if (selectedTab != null)
                {
                    return !selectedTab.IsUnassigned;
                }

                return false;
            }
        }

        /// <summary>
        /// Null when no tab is selected; the binding gets no collection rather than an empty one.
        /// </summary>
        public ObservableCollection<AvatarScriptLineVm> TabLines => SelectedTab?.Lines;

        public bool TabHasLines
        {
            get
            {
                AvatarProductGroupVm selectedTab = SelectedTab;
                if (selectedTab != null)
                {
                    return selectedTab.HasLines;
                }

                return false;
            }
        }

        public string TabLinesLabel => SelectedTab?.LinesLabel ?? "";

        public string TabEmptyText
        {
            get
            {
                if (!TabIsProduct)
                {
                    return "Câu chung không thuộc sản phẩm nào: chào khách, kêu gọi theo dõi, giới thiệu shop… Bấm “AI Tạo kịch bản”, “Thêm câu” hoặc “Thêm danh sách audio”.";
                }

                return "Chưa có câu nào — bấm “AI Tạo kịch bản” để AI viết câu từ thông tin sản phẩm, “Thêm câu” để tự gõ, hoặc “Thêm danh sách audio” nếu đã có file ghi âm.";
            }
        }

        public string SelectedVideoTitle => SelectedVideo?.DisplayTitle ?? "";

        public string SelectedVideoMeta
        {
            get
            {
                CreateAvatarMediaItemVm sel = SelectedVideo;
                if (sel == null)
                {
                    return "";
                }

                // The owning group is found by searching Groups for the clip, so a clip outside
                // every group gets no group name.
                AvatarProductGroupVm group = Groups.FirstOrDefault((AvatarProductGroupVm g) => g.Videos.Contains(sel));
                // Parts are joined with " · " and empty parts are skipped. For example, an idle
                // clip in group "A" with duration "0:12" gives "A · Video chờ · 0:12".
                List<string> parts = new List<string>();
                if (group != null)
                {
                    parts.Add(group.Name);
                }

                if (sel.IsIdle)
                {
                    parts.Add("Video chờ");
                }

                if (!string.IsNullOrWhiteSpace(sel.DurationLabel))
                {
                    parts.Add(sel.DurationLabel);
                }

                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// Flattens lines from every group, the unassigned one included, so line totals count
        /// general lines too.
        /// </summary>
        private IEnumerable<AvatarScriptLineVm> AllLines => Groups.SelectMany((AvatarProductGroupVm g) => g.Lines);

        /// <summary>
        /// Raises the change events for properties derived from SelectedTab and for the summaries.
        /// It must run whenever the selected tab or its lines change, because these getters are
        /// computed and hold no stored value.
        /// </summary>
        private void NotifyTab()
        {
            OnPropertyChanged("ProductsSummary");
            OnPropertyChanged("AllVoiceSummary");
            OnPropertyChanged("TabTitle");
            OnPropertyChanged("TabIsProduct");
            OnPropertyChanged("TabLines");
            OnPropertyChanged("TabHasLines");
            OnPropertyChanged("TabLinesLabel");
            OnPropertyChanged("TabEmptyText");
        }

        private void NotifyContent()
        {
            // Recomputes IsLast on every group so that only the final one is flagged; this must
            // run after any add, remove or move in Groups.
            for (int i = 0; i < Groups.Count; i++)
            {
                Groups[i].IsLast = i == Groups.Count - 1;
            }

            // Some properties (AllVoiceSummary, ProductsSummary, AssistantCaption) are raised more
            // than once through the nested Notify calls. Each raise only re-reads a computed
            // getter.
            NotifyVoiceMismatch();
            OnPropertyChanged("AllVoiceSummary");
            OnPropertyChanged("IdleVideoCount");
            OnPropertyChanged("AssistantCaption");
            OnPropertyChanged("HasProducts");
            OnPropertyChanged("ShowProductsEmpty");
            OnPropertyChanged("HasAvatarVideos");
            OnPropertyChanged("AvatarVideoCountLabel");
            OnPropertyChanged("ProductsSummary");
            OnPropertyChanged("SelectedVideoMeta");
            OnPropertyChanged("SelectedVideoGroupName");
            NotifySilentClips();
            NotifyTab();
            NotifyAnswerSetup();
        }

        private void NotifySilentClips()
        {
            OnPropertyChanged("SilentClipCount");
            OnPropertyChanged("AssistantCaption");
        }

        [RelayCommand]
        private void ShowVideoDetail(CreateAvatarMediaItemVm video)
        {
            // Null is ignored. Selecting a clip here also clears InfoProduct, but unlike PlayVideo
            // it leaves any group playback running.
            if (video != null)
            {
                SelectedVideo = video;
                InfoProduct = null;
            }
        }

        [RelayCommand]
        private void PlayVideo(CreateAvatarMediaItemVm video)
        {
            if (video != null)
            {
                // Ends any group playback first, so a single clip played by hand does not continue
                // into the group's next clip.
                StopPlayAll();
                // Assigning the clip that is already selected may raise no change, so
                // PreviewRestartRequested is invoked to make the preview start over.
                if (SelectedVideo == video)
                {
                    PreviewRestartRequested?.Invoke();
                }

                SelectedVideo = video;
                InfoProduct = null;
            }
        }

        [RelayCommand]
        private void ShowProductDetail(AvatarProductGroupVm group)
        {
            if (group == null)
            {
                return;
            }

            Guid? productId = group.ProductId;
            // The product is looked up by ProductId in _products. A group with no id, or an id not
            // in the list, gets null, and the price then falls back to the group's own PriceLabel.
            ApiWorkspaceProduct product = ((!productId.HasValue) ? null : _products.FirstOrDefault((ApiWorkspaceProduct x) => x.Id == productId.GetValueOrDefault()));
            // Lipsync mode lists the distinct category labels of the group's lines, and a line
            // whose Category matches no option counts as "Khác". Video mode lists the distinct
            // ClipKindLabel values of the clips.
            List<string> kindLabels = (IsLipsync ? (from x in @group.Lines.Select((AvatarScriptLineVm l) => CategoryOptions.FirstOrDefault((LiveScriptOption c) => c.Code == l.Category)?.Label ?? "Khác").Distinct()
                                              select x).ToList() : (from x in @group.Videos.Select((CreateAvatarMediaItemVm v) => v.ClipKindLabel).Distinct()
                                                                    select x).ToList());
            string name = group.Name;
            // The unassigned group gets a session-wide tag, empty price labels and false as the
            // last argument, while product groups are shown as view-only detail.
            string tag = (group.IsUnassigned ? (IsLipsync ? "Câu dùng cho cả phiên (chào khách, mời theo dõi, chào kết…)" : "Video dùng cho cả phiên (chào khách, giới thiệu shop…)") : "Chi tiết sản phẩm · chỉ xem");
            string priceLabel = (group.IsUnassigned ? "" : (product?.PriceLabel ?? group.PriceLabel));
            string livePriceLabel = (group.IsUnassigned ? "" : FormatLivePrice(group.LivePrice));
            string countLabel = (IsLipsync ? group.LineCountLabel : group.CountLabel);
            string instructions = product?.Description ?? "";
            string imageUrl = group.ImageUrl;
            InfoProduct = new ScriptProductInfoVm(name, tag, priceLabel, livePriceLabel, countLabel, kindLabels, instructions, imageUrl, !group.IsUnassigned);
        }

        [RelayCommand]
        private void PlayGroup(AvatarProductGroupVm group)
        {
            // In lipsync mode the group is read as lines rather than clips; the task is started
            // and this command returns without awaiting it.
            if (IsLipsync)
            {
                PlayGroupLinesAsync(group);
                return;
            }

            // Prefers the first clip not hidden in the script and falls back to the first clip
            // even if hidden. Only a group with no clips at all gets the "no video" notice.
            CreateAvatarMediaItemVm clip = (group != null ? group.Videos.FirstOrDefault((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript) : null);
            if (clip == null)
            {
                clip = (group != null ? group.Videos.FirstOrDefault() : null);
            }

            if (group == null || clip == null)
            {
                if (group != null)
                {
                    Notify.Info(group.Name + " chưa có video.", null);
                }

                return;
            }

            StopPlayAll();
            if (SelectedVideo == clip)
            {
                PreviewRestartRequested?.Invoke();
            }

            SelectedVideo = clip;
            InfoProduct = null;
            // _playAllGroup is set after SelectedVideo is assigned, and StopPlayAll ran before it,
            // so the new group is the only one flagged as playing.
            _playAllGroup = group;
            group.IsPlayingAll = true;
        }

        /// <summary>
        /// Video after the one now playing, still inside the group being played.
        /// </summary>
        public CreateAvatarMediaItemVm PeekPlayAllVideo()
        {
            AvatarProductGroupVm playAllGroup = _playAllGroup;
            if (playAllGroup == null || SelectedVideo == null)
            {
                return null;
            }

            // Only clips not hidden in the script take part. With one or none there is nothing to
            // advance to, and null is returned.
            List<CreateAvatarMediaItemVm> visible = playAllGroup.Videos.Where((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript).ToList();
            if (visible.Count <= 1)
            {
                return null;
            }

            // Wraps around. With 3 visible clips and the selected one at index 2, (2 + 1) % 3 = 0
            // returns the first clip. A selected clip that is not visible gives IndexOf = -1,
            // which also yields index 0.
            return visible[(visible.IndexOf(SelectedVideo) + 1) % visible.Count];
        }

        public CreateAvatarMediaItemVm NextPlayAllVideo()
        {
            CreateAvatarMediaItemVm next = PeekPlayAllVideo();
            if (next == null)
            {
                return null;
            }

            // The group is captured before SelectedVideo is assigned and written back after. The
            // play-all state therefore stays in place even if changing the selection touches it.
            AvatarProductGroupVm playAllGroup = _playAllGroup;
            SelectedVideo = next;
            _playAllGroup = playAllGroup;
            playAllGroup.IsPlayingAll = true;
            return next;
        }

        private async Task PlayGroupLinesAsync(AvatarProductGroupVm group)
        {
            if (group == null)
            {
                return;
            }

            // Pressing play again on the group already being read acts as a stop.
            if (_playAllGroup == group)
            {
                StopAudio();
                return;
            }

            // Lines with blank text are skipped when choosing where to start.
            AvatarScriptLineVm first = group.Lines.FirstOrDefault((AvatarScriptLineVm l) => !string.IsNullOrWhiteSpace(l.Text));
            if (first == null)
            {
                Notify.Info(group.Name + " chưa có câu thoại.", null);
                return;
            }

            StopAudio();
            await PlayLineAsync(first).ConfigureAwait(continueOnCapturedContext: true);
            // If PlayingLine is no longer this line once the await completes, playback was stopped
            // or replaced, and the group is not marked as playing.
            if (PlayingLine != first)
            {
                return;
            }

            _playAllGroup = group;
            group.IsPlayingAll = true;
        }

        /// <summary>
        /// Clears the flag on the group before dropping the reference, so the group's play
        /// indicator does not stay on after playback ends.
        /// </summary>
        private void StopPlayAll()
        {
            AvatarProductGroupVm playAllGroup = _playAllGroup;
            if (playAllGroup != null)
            {
                playAllGroup.IsPlayingAll = false;
            }

            _playAllGroup = null;
        }

        [RelayCommand]
        private void ToggleGroupHidden(AvatarProductGroupVm group)
        {
            // Ignored while IsWorking; it toggles in either direction.
            if (group == null || IsWorking)
            {
                return;
            }

            group.IsHiddenInScript = !group.IsHiddenInScript;
            // Only hiding stops playback, and only what belongs to this group: a playing line in
            // its Lines, or group playback when the selected clip is one of its Videos. Unhiding
            // changes nothing else.
            if (group.IsHiddenInScript)
            {
                AvatarScriptLineVm playingLine = PlayingLine;
                if (playingLine != null && group.Lines.Contains(playingLine))
                {
                    StopAudio();
                }
            }

            if (group.IsHiddenInScript)
            {
                CreateAvatarMediaItemVm selectedVideo = SelectedVideo;
                if (selectedVideo != null && group.Videos.Contains(selectedVideo))
                {
                    StopPlayAll();
                }
            }

            // Hidden state feeds the answer-setup warnings and the group roles, so both are
            // refreshed.
            NotifyAnswerSetup();
        }

        [RelayCommand]
        private void ToggleVideoHidden(CreateAvatarMediaItemVm video)
        {
            if (video != null && !IsWorking)
            {
                video.IsHiddenInScript = !video.IsHiddenInScript;
                NotifyAnswerSetup();
            }
        }

        [RelayCommand]
        private void MoveVideoUp(CreateAvatarMediaItemVm video)
        {
            MoveVideo(video, -1);
        }

        [RelayCommand]
        private void MoveVideoDown(CreateAvatarMediaItemVm video)
        {
            MoveVideo(video, 1);
        }

        /// <summary>
        /// Step is -1 or +1. A move past either end is dropped: with 3 clips, index 0 with step -1
        /// gives -1, and index 2 with step +1 gives 3, so neither moves.
        /// </summary>
        private void MoveVideo(CreateAvatarMediaItemVm video, int step)
        {
            if (video == null || IsWorking || !CanEdit)
            {
                return;
            }

            AvatarProductGroupVm group = Groups.FirstOrDefault((AvatarProductGroupVm g) => g.Videos.Contains(video));
            if (group == null)
            {
                return;
            }

            int oldIndex = group.Videos.IndexOf(video);
            int newIndex = oldIndex + step;
            if (newIndex >= 0 && newIndex < group.Videos.Count)
            {
                group.Videos.Move(oldIndex, newIndex);
                // Clip order matters to the warnings (the outro must be the last visible clip),
                // and NotifyContent refreshes them along with every other derived property.
                NotifyContent();
            }
        }

        public string AnswerSetupWarning
        {
            get
            {
                if (!IsVideo)
                {
                    return "";
                }

                // A clip counts only when neither it nor its group is hidden in the script; every
                // check below uses this filter.
                List<AvatarProductGroupVm> visibleGroups = Groups.Where((AvatarProductGroupVm g) => !g.IsHiddenInScript).ToList();
                var all = visibleGroups.SelectMany((AvatarProductGroupVm g) => from v in g.Videos
                                                                      where !v.IsHiddenInScript
                                                                      select new { g, v }).ToList();
                if (OrderIsClipReply)
                {
                    return ClipReplySetupWarning(all.Select(x => x.v.ClipKind).ToList());
                }

                // In the non-clip-reply order no warning is built unless some visible clip is an
                // answer-setup kind (faq, filler or outro).
                bool hasAnswerSetupClips = all.Any(x => x.v.ClipKind is "faq" or "filler" or "outro");
                if (!hasAnswerSetupClips)
                {
                    return "";
                }

                List<string> warnings = new List<string>();
                if (!InsertVoiceNextClip)
                {
                    warnings.Add("Bật “Chèn câu thoại vào video tiếp theo” để giọng AI đọc trên clip Trả lời.");
                }

                // Any mode other than AutoReplyMode gets the manual-approval notice.
                if (VoiceReplyMode != ShellViewModel.AutoReplyMode)
                {
                    warnings.Add("“Trả lời bằng voice” đang Duyệt tay — clip Trả lời chỉ phát khi bạn duyệt câu trả lời.");
                }

                // Products are visible, non-unassigned groups with at least one visible clip, so
                // empty or fully hidden groups are never named as missing something.
                List<AvatarProductGroupVm> products = (from g in visibleGroups
                                                    where !g.IsUnassigned && g.Videos.Any((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript)
                                                    select g).ToList();
                List<string> missingFaq = products.Where((AvatarProductGroupVm g) => !g.Videos.Any((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript && v.ClipKind == "faq")).Select((AvatarProductGroupVm g) => g.Name).ToList();
                if (missingFaq != null && missingFaq.Count > 0)
                {
                    warnings.Add("Chưa có clip Trả lời: " + string.Join(", ", missingFaq) + ".");
                }

                List<string> missingFiller = (from g in products
                                      where !g.Videos.Any((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript && v.ClipKind == "filler")
                                      select g.Name).ToList();
                if (missingFiller != null && missingFiller.Count > 0)
                {
                    warnings.Add("Chưa có Câu nối sau trả lời: " + string.Join(", ", missingFiller) + ".");
                }

                // The intro check applies only when there is more than one product, since with one
                // product there is nothing to switch into.
                if (products.Count > 1)
                {
                    List<string> missingIntro = products.Where((AvatarProductGroupVm g) => !g.Videos.Any((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript && v.ClipKind == "intro")).Select((AvatarProductGroupVm g) => g.Name).ToList();
                    if (missingIntro != null && missingIntro.Count > 0)
                    {
                        warnings.Add("Chưa có clip Mở đầu (chuyển sang sẽ bắt đầu từ clip giới thiệu đầu tiên): " + string.Join(", ", missingIntro) + ".");
                    }
                }

                // Both outro checks run only once some visible clip in any group is an outro.
                if (all.Any(x => x.v.ClipKind == "outro"))
                {
                    List<string> missingOutro = products.Where((AvatarProductGroupVm g) => !g.Videos.Any((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript && v.ClipKind == "outro")).Select((AvatarProductGroupVm g) => g.Name).ToList();
                    if (missingOutro != null && missingOutro.Count > 0)
                    {
                        warnings.Add("Chưa có clip Hạ sản phẩm (đổi sản phẩm sẽ cắt thẳng): " + string.Join(", ", missingOutro) + ".");
                    }

                    // A group is flagged when it has a visible outro that is not its last visible
                    // clip. For example, visible clips intro, outro, faq end on faq, so the group
                    // is named.
                    List<string> outroNotLast = products.Where((AvatarProductGroupVm g) => g.Videos.Where((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript).LastOrDefault()?.ClipKind != "outro" && g.Videos.Any((CreateAvatarMediaItemVm v) => !v.IsHiddenInScript && v.ClipKind == "outro")).Select((AvatarProductGroupVm g) => g.Name).ToList();
                    if (outroNotLast != null && outroNotLast.Count > 0)
                    {
                        warnings.Add("Đưa clip Hạ sản phẩm xuống cuối khối (dùng ↓): " + string.Join(", ", outroNotLast) + ".");
                    }
                }

                // Warnings are joined with newlines; an empty list yields "", which is what
                // HasAnswerSetupWarning tests.
                return string.Join("\n", warnings);
            }
        }

        /// <summary>
        /// kinds pools the clip kinds of every visible clip across all groups, so a slot counts as
        /// filled if any group has it. It is not checked per product.
        /// </summary>
        private string ClipReplySetupWarning(IReadOnlyList<string> kinds)
        {
            List<string> warnings = new List<string>();
            List<string> missingSlots = (from k in new (string Code, string Label)[]
                                  {
                                      ("reply_general", "Trả lời: hỏi chung (dự phòng cho mọi câu hỏi)"),
                                      ("reply_promo", "Trả lời: khuyến mãi"),
                                      ("reply_ai", "Trả lời: hỏi AI"),
                                      ("reply_open", "Mở lời trả lời"),
                                      ("transition", "Chuyển sản phẩm"),
                                      ("switch_open", "Chuyển theo yêu cầu"),
                                      ("welcome", "Chào người mới vào")
                                  }
                                  where (k.Code != "reply_promo" || !DisablePromoReply) && (k.Code != "reply_ai" || !DisableAiReply) && !kinds.Contains(k.Code)
                                  select k.Label).ToList();
            if (missingSlots.Count > 0)
            {
                warnings.Add("Ô chưa có video sẽ được bỏ qua khi live: " + string.Join(", ", missingSlots) + ".");
            }

            if (ReplyMode != ShellViewModel.AutoReplyMode)
            {
                warnings.Add("“Trả lời comment” đang Duyệt tay — clip trả lời chỉ được gợi ý, không tự phát.");
            }

            if (!AutoSwitchClip)
            {
                warnings.Add("“Tự chuyển clip phù hợp” đang tắt — khách hỏi sản phẩm khác sẽ không chuyển.");
            }

            return string.Join("\n", warnings);
        }

        /// <summary>
        /// Rebuilds the full warning text on each read rather than caching it.
        /// </summary>
        public bool HasAnswerSetupWarning => AnswerSetupWarning.Length > 0;

        private void NotifyAnswerSetup()
        {
            // Each group refreshes its own role display before the combined warning is raised,
            // since both read the same hidden and kind state.
            foreach (AvatarProductGroupVm group in Groups)
            {
                group.NotifyRoles();
            }

            OnPropertyChanged("AnswerSetupWarning");
            OnPropertyChanged("HasAnswerSetupWarning");
        }

        [RelayCommand]
        private void SilentChanged()
        {
            NotifySilentClips();
            NotifyAnswerSetup();
        }

        [RelayCommand]
        private void SelectVideo(CreateAvatarMediaItemVm video)
        {
            // Null is ignored. This changes only the selection; InfoProduct and any group playback
            // are left as they are.
            if (video != null)
            {
                SelectedVideo = video;
            }
        }

        [RelayCommand]
        private void SelectTab(AvatarProductGroupVm group)
        {
            // A null group is ignored, so the current tab stays selected.
            if (group != null)
            {
                SelectedTab = group;
            }
        }
    }
}
