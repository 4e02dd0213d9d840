/*
 * Manages the avatar lip-sync script: an observable list of spoken lines, each tied to a product
 * group, plus the voice used for new lines. Commands add, remove, move and import lines, switch a
 * line's audio source, attach a recorded file, or request AI speech in batches from the server.
 * After each change to the list, NotifyScriptUi reorders AvatarScriptLines into group order,
 * refills every group's Lines and Index, and raises change notifications for the derived labels.
 * ResetAvatarLipsync runs EnsureScriptLineTracking before any lines exist, so edits to each line
 * refresh the counts. Generated audio is written as .wav files to a local pending folder, and the
 * line is marked dirty until a later save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private const int HostMaxSuggestions = 20;
    /// <summary>
    /// 15 × 1024 × 1024 = 15728640 bytes.
    /// </summary>
    public const long LibraryPickerMaxImageBytes = 15728640L;
    /// <summary>Smallest longest edge, in pixels, of an image added from the library picker.</summary>
    public const int LibraryPickerMinPixelEdge = 64;
    /// <summary>Largest longest edge, in pixels, of an image added from the library picker.</summary>
    public const int LibraryPickerMaxPixelEdge = 4096;
    /// <summary>
    /// Fallback voice code for new lines, imported lines and batch grouping, and the preferred
    /// default when no voice code has been saved.
    /// </summary>
    public const string DefaultHostVoice = "Kore";

    private readonly IWelroVexApiClient _apiClient;
    /// <summary>
    /// Preferred voice code when picking the default voice; ResetAvatarLipsync sets it to "" so the
    /// choice falls back to DefaultHostVoice.
    /// </summary>
    private string? _avatarScriptVoiceCode;
    /// <summary>
    /// Product list reloaded on every import; used to find each group's saved AI plan by product
    /// id.
    /// </summary>
    private List<ApiWorkspaceProduct>? _avatarProductLibrary;
    private LiveScriptPickerPurpose? _liveScriptThen;

    /// <summary>
    /// Recomputed on each read; the view only sees a new value when NotifyScriptUi or
    /// OnScriptLinePropertyChanged raises a change for it.
    /// </summary>
    public string GenerateAllVoicesLabel => AvatarScriptLinesNeedingVoice > 0
        ? $"Tạo giọng AI ({AvatarScriptLinesNeedingVoice} câu)"
        : "Tạo giọng AI";
    public bool ShowVideoProductPicker => IsVideoAvatar;

    public string AvatarScriptSummary
    {
        get
        {
            if (AvatarScriptLines.Count == 0) return "Chưa có câu nào";
            var withVoice = AvatarScriptLines.Where(l => l.HasVoice).ToList();
            // Lines without DurationMs count as 0. Example: 45000 ms and 80500 ms sum to 125500,
            // and integer division gives 125 s, shown as "~2:05"; a total under one second omits
            // the time part.
            var secs = withVoice.Sum(l => l.DurationMs ?? 0) / 1000;
            return $"{AvatarScriptLines.Count} câu · {withVoice.Count} có giọng"
                + (secs > 0 ? $" · ~{secs / 60}:{secs % 60:00}" : "");
        }
    }

    private void NotifyScriptUi()
    {
        // Regrouping runs first so that Index values and group contents are current before the
        // bound labels re-read them.
        RebuildScriptGroups();
        OnPropertyChanged(nameof(HasAvatarScriptLines));
        OnPropertyChanged(nameof(AvatarScriptLinesNeedingVoice));
        OnPropertyChanged(nameof(GenerateAllVoicesLabel));
        OnPropertyChanged(nameof(AvatarScriptSummary));
        OnPropertyChanged(nameof(HasLipsyncVideos));
    }

    /// <summary>Sắp các câu theo khối thẻ (giữ thứ tự trong card) và chèn thẻ mới bị thiếu.</summary>
    private void RebuildScriptGroups()
    {
        // Only lip-sync avatars use product blocks; in other modes the list order and groups are
        // left untouched.
        if (!IsLipsyncAvatar) return;
        EnsureAvatarGroup(null);
        // A line whose ProductId matches no existing group gets a new group named from the line's
        // ProductName; ToList snapshots the lines first because EnsureAvatarGroup adds to
        // AvatarProductGroups while the query is being read.
        foreach (var line in AvatarScriptLines.Where(l => l.ProductId is { } id
                                                          && AvatarProductGroups.All(g => g.ProductId != id)).ToList())
            EnsureAvatarGroup(line.ProductId, line.ProductName);
        // Khối theo thứ tự thẻ, nội dung theo thứ tự hiện tại trong danh sách.
        var ordered = AvatarProductGroups
            .SelectMany(g => AvatarScriptLines.Where(l => l.ProductId == g.ProductId)).ToList();
        // Moves items in place rather than rebuilding the list, so the collection raises Move
        // events, which the tracking handler ignores. Example: with groups A then B and list [B1,
        // A1, B2], ordered is [A1, B1, B2]; at i=0 A1 sits at 1, so Move(1, 0) gives [A1, B1, B2]
        // and no further moves happen.
        for (int i = 0; i < ordered.Count; i++)
        {
            var at = AvatarScriptLines.IndexOf(ordered[i]);
            if (at != i) AvatarScriptLines.Move(at, i);
        }
        foreach (var g in AvatarProductGroups)
        {
            var mine = AvatarScriptLines.Where(l => l.ProductId == g.ProductId).ToList();
            // Refills a group only when its contents or order differ, which avoids resetting bound
            // lists on every notify.
            if (!g.Lines.SequenceEqual(mine))
            {
                g.Lines.Clear();
                foreach (var l in mine) g.Lines.Add(l);
            }
            // Index is the zero-based position inside the line's own group, not in the whole list.
            for (int i = 0; i < mine.Count; i++) mine[i].Index = i;
            g.NotifyLines();
        }
    }

    /// <summary>
    /// Returns the group matching the line's product, creating one through EnsureAvatarGroup when
    /// none exists yet.
    /// </summary>
    private AvatarProductGroupVm ScriptGroupOf(AvatarScriptLineVm line)
        => AvatarProductGroups.FirstOrDefault(g => g.ProductId == line.ProductId)
           ?? EnsureAvatarGroup(line.ProductId, line.ProductName);

    private bool _scriptLinesTracked;
    private void EnsureScriptLineTracking()
    {
        // The flag keeps the handler from being attached twice, since ResetAvatarLipsync calls
        // this on every reset.
        if (_scriptLinesTracked) return;
        _scriptLinesTracked = true;
        AvatarScriptLines.CollectionChanged += (_, e) =>
        {
            // A Move keeps the same items in the list, so subscriptions stay as they are.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move) return;
            foreach (AvatarScriptLineVm l in e.NewItems ?? Array.Empty<AvatarScriptLineVm>())
                l.PropertyChanged += OnScriptLinePropertyChanged;
            foreach (AvatarScriptLineVm l in e.OldItems ?? Array.Empty<AvatarScriptLineVm>())
                l.PropertyChanged -= OnScriptLinePropertyChanged;
        };
    }

    private void OnScriptLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these line properties change the needing-voice count, the button label, the summary
        // and the group displays; other property changes are ignored.
        if (e.PropertyName is nameof(AvatarScriptLineVm.HasVoice) or nameof(AvatarScriptLineVm.Text)
               or nameof(AvatarScriptLineVm.VoiceSource))
        {
            OnPropertyChanged(nameof(AvatarScriptLinesNeedingVoice));
            OnPropertyChanged(nameof(GenerateAllVoicesLabel));
            OnPropertyChanged(nameof(AvatarScriptSummary));
            foreach (var g in AvatarProductGroups) g.NotifyLines();
        }
    }

    private void ResetAvatarLipsync()
    {
        EnsureScriptLineTracking();
        // Selection is cleared before the lines so nothing stays selected that is no longer in the
        // list.
        SelectedAvatarScriptLine = null;
        LipsyncVideos.Clear();
        AvatarScriptLines.Clear();
        AvatarScriptStatus = "";
        _avatarScriptVoiceCode = "";
        NotifyScriptUi();
    }

    [RelayCommand]
    private void CloseAvatarModeChooser()
    {
        ShowAvatarModeChooser = false;
        _liveScriptThen = null;
    }

    [RelayCommand]
    private async Task ChooseScriptTemplateAsync(LiveScriptTemplateVm template)
    {
        // A null template is ignored and the chooser stays open.
        if (template is null) return;
        ShowAvatarModeChooser = false;
        await OpenNewLiveScriptAsync(template.Template.Mode, template.Template.PlayOrder).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ChooseAvatarModeAsync(AvatarModeOption? option)
    {
        if (option is null) return;
        ShowAvatarModeChooser = false;
        await OpenNewLiveScriptAsync(option.Code).ConfigureAwait(true);
    }

    /// <summary>Giọng nào đủ thì nạp 1 lần — chọn sẵn giọng Host mặc định.</summary>
    private async Task EnsureAvatarScriptVoicesAsync()
    {
        // Voices are fetched only while the option list is empty; if the fetch fails or the user
        // is not signed in, the list stays empty, the next call tries again, and AvatarScriptVoice
        // ends up null.
        if (AvatarScriptVoiceOptions.Count == 0)
        {
            var state = _authStore.Load();
            if (!string.IsNullOrWhiteSpace(state.AccessToken) && !string.IsNullOrWhiteSpace(BackendUrl))
                try { foreach (var v in await _apiClient.GetAiVoicesAsync(BackendUrl, state.AccessToken).ConfigureAwait(true))
                          AvatarScriptVoiceOptions.Add(v); } catch { }
        }
        // Mặc định Host (giọng host trước đây) — nếu tài khoản không có Host thì lấy giọng đầu tiên.
        var defaultCode = string.IsNullOrWhiteSpace(_avatarScriptVoiceCode) ? DefaultHostVoice : _avatarScriptVoiceCode!;
        // Order of choice: the saved voice code, else DefaultHostVoice, else the first option,
        // else null.
        AvatarScriptVoice = AvatarScriptVoiceOptions.FirstOrDefault(v => v.Code == defaultCode)
                            ?? AvatarScriptVoiceOptions.FirstOrDefault();
        // Fills only missing display names; a line whose code matches no option keeps a null
        // VoiceName.
        foreach (var l in AvatarScriptLines)
            l.VoiceName ??= AvatarScriptVoiceOptions.FirstOrDefault(v => v.Code == l.VoiceCode)?.Name;
    }

    [RelayCommand]
    private void AddAvatarScriptLine(AvatarProductGroupVm? group)
    {
        if (!CanEditAvatarScript) return;
        // Target group: the one passed in, else the selected line's group, else the selected
        // group, else the group for lines without a product.
        group ??= SelectedAvatarScriptLine is { } cur ? ScriptGroupOf(cur)
                  : SelectedAvatarGroup ?? EnsureAvatarGroup(null);
        var voice = AvatarScriptVoice;
        var line = new AvatarScriptLineVm
        {
            VoiceCode = voice?.Code ?? DefaultHostVoice,
            VoiceName = voice?.Name,
            ProductId = group.ProductId,
            ProductName = group.IsUnassigned ? null : group.Name
        };
        // Inserts right after the selected line when it is in the same group, otherwise after the
        // group's last line, otherwise at the end; NotifyScriptUi then moves it into its group's
        // block.
        var anchor = SelectedAvatarScriptLine is { } sel
                     && sel.ProductId == group.ProductId ? sel
                     : AvatarScriptLines.LastOrDefault(l => l.ProductId == group.ProductId);
        AvatarScriptLines.Insert(anchor is null ? AvatarScriptLines.Count : AvatarScriptLines.IndexOf(anchor) + 1, line);
        NotifyScriptUi();
        // Selected after regrouping so the new line is already in its group's Lines.
        SelectedAvatarScriptLine = line;
    }

    [RelayCommand]
    private void SelectAvatarScriptLine(AvatarScriptLineVm? line)
    {
        if (line is not null) SelectedAvatarScriptLine = line;
    }

    [RelayCommand]
    private void RemoveAvatarScriptLine(AvatarScriptLineVm? line)
    {
        line ??= SelectedAvatarScriptLine;
        if (line is null || !CanEditAvatarScript) return;
        StopScriptAudio();
        // Chọn câu kề sau trong CÙNG thẻ (hết thì câu trước) — không nhảy sang khối khác.
        var group = ScriptGroupOf(line).Lines.ToList();
        var i = group.IndexOf(line);
        AvatarScriptLines.Remove(line);
        group.Remove(line);
        NotifyScriptUi();
        SelectedAvatarScriptLine = group.Count == 0 ? null : group[Math.Clamp(i, 0, group.Count - 1)];
    }

    [RelayCommand]
    private void MoveAvatarScriptLine(string? direction)
    {
        var line = SelectedAvatarScriptLine;
        if (line is null || !CanEditAvatarScript) return;
        // Moves stay within the line's own product. Any direction other than "up" moves down, and
        // a move past either end of the group does nothing.
        var group = AvatarScriptLines.Where(l => l.ProductId == line.ProductId).ToList();
        var target = group.IndexOf(line) + (direction == "up" ? -1 : 1);
        if (target < 0 || target >= group.Count) return;
        // Moving to the neighbour's absolute index swaps the two group-adjacent lines even when
        // lines of other groups sit between them in the list.
        AvatarScriptLines.Move(AvatarScriptLines.IndexOf(line), AvatarScriptLines.IndexOf(group[target]));
        NotifyScriptUi();
    }

    [RelayCommand]
    private void SetAvatarScriptLineSource(string? source)
    {
        var line = SelectedAvatarScriptLine;
        if (line is null || !CanEditAvatarScript) return;
        // Any value other than "file" counts as "ai".
        var value = source == "file" ? "file" : "ai";
        if (line.VoiceSource == value) return;
        StopScriptAudio();
        // Switching source drops all audio state, local and server, because the old audio belongs
        // to the other source.
        line.VoiceSource = value;
        line.LocalAudioPath = null;
        line.HasServerAudio = false;
        line.IsAudioDirty = false;
        line.AudioFileName = null;
        line.DurationMs = null;
        NotifyScriptUi();
    }

    [RelayCommand]
    private async Task ImportAvatarScriptFromProductsAsync(AvatarProductGroupVm? only)
    {
        if (!CanEditAvatarScript) return;
        _avatarProductLibrary = (await LoadWorkspaceProductsAsync(true).ConfigureAwait(true)).ToList();
        // Uses only the given group when it has a product; otherwise every product group. The
        // group for lines without a product is never imported.
        var groups = only is { IsUnassigned: false } ? new List<AvatarProductGroupVm> { only }
                     : AvatarProductGroups.Where(g => !g.IsUnassigned).ToList();
        if (groups.Count == 0)
        {
            AvatarScriptStatus = "Thêm sản phẩm trước — kịch bản lấy từ kịch bản AI đã lưu của từng sản phẩm.";
            return;
        }
        var voice = AvatarScriptVoice;
        var added = 0;
        foreach (var g in groups)
        {
            // Groups whose product is missing or has no saved plan are skipped without a message.
            var plan = _avatarProductLibrary.FirstOrDefault(p => p.Id == g.ProductId)?.Plan?.Script;
            if (plan is null) continue;
            foreach (var seg in plan)
                foreach (var part in VoiceLineSplitter.Split(seg.Text))
                {
                    // Each plan segment is split by VoiceLineSplitter into separate lines,
                    // appended at the end; NotifyScriptUi then moves them into their group's
                    // block.
                    AvatarScriptLines.Add(new AvatarScriptLineVm
                    {
                        Text = part,
                        ProductId = g.ProductId,
                        ProductName = g.Name,
                        VoiceCode = voice?.Code ?? DefaultHostVoice,
                        VoiceName = voice?.Name
                    });
                    added++;
                }
        }
        NotifyScriptUi();
        AvatarScriptStatus = added > 0
            ? $"Đã thêm {added} câu từ kịch bản AI của sản phẩm."
            : "Sản phẩm chưa có kịch bản AI đã lưu — soạn trong AI Studio (Sửa sản phẩm).";
    }

    private static string ScriptAudioDir(string sub)
    {
        // Per-user local application data folder; CreateDirectory also creates missing parents and
        // does nothing if the folder exists.
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "WelroVex", "avatar-script-audio", sub);
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    [RelayCommand]
    private async Task GenerateAvatarScriptLineVoiceAsync()
    {
        var line = SelectedAvatarScriptLine;
        if (line is null || !CanEditAvatarScript) return;
        await GenerateAiVoicesAsync(new[] { line }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task GenerateAllAvatarScriptVoicesAsync(AvatarProductGroupVm? only)
    {
        if (!CanEditAvatarScript) return;
        // Only AI-source lines that need a voice and have text are sent; file-source lines are
        // never regenerated here.
        var lines = (only?.Lines ?? AvatarScriptLines)
            .Where(l => l.IsAi && l.NeedsVoice && !string.IsNullOrWhiteSpace(l.Text))
            .ToList();
        if (lines.Count == 0)
        {
            AvatarScriptStatus = "Các câu giọng AI đều đã có giọng.";
            return;
        }
        await GenerateAiVoicesAsync(lines).ConfigureAwait(true);
    }

    /// <summary>Tạo giọng AI cho danh sách câu: gọi speech/batch theo nhóm giọng,
    /// ghi audio base64 vào thư mục chờ lưu.</summary>
    private async Task GenerateAiVoicesAsync(IReadOnlyList<AvatarScriptLineVm> lines)
    {
        var state = _authStore.Load();
        // Needs an access token, a workspace id that parses as a GUID, and a backend URL.
        if (string.IsNullOrWhiteSpace(state.AccessToken) || !Guid.TryParse(state.WorkspaceId, out var ws)
            || string.IsNullOrWhiteSpace(BackendUrl))
        {
            AvatarScriptStatus = "Chưa đăng nhập máy chủ.";
            return;
        }
        // One blank line aborts the whole request before anything is sent.
        if (lines.FirstOrDefault(l => string.IsNullOrWhiteSpace(l.Text)) is not null)
        {
            AvatarScriptStatus = "Nhập nội dung câu trước khi tạo giọng.";
            return;
        }
        AvatarScriptBusy = true;
        int credits = 0, made = 0, toCheck = 0;
        bool local = false;
        try
        {
            // Máy chủ tạo giọng theo đúng giọng từng câu.
            foreach (var byVoice in lines.GroupBy(l => string.IsNullOrWhiteSpace(l.VoiceCode) ? DefaultHostVoice : l.VoiceCode))
                foreach (var chunk in byVoice.Chunk(20))
                {
                    AvatarScriptStatus = $"Đang tạo giọng AI ({made + 1}–{made + chunk.Length}/{lines.Count})…";
                    var result = await _apiClient.AiSynthesizeSpeechBatchAsync(
                        BackendUrl, state.AccessToken, ws, chunk.Select(l => l.Text.Trim()).ToList(),
                        byVoice.Key, 1d, default, "script", null).ConfigureAwait(true);
                    credits += result.CreditsCharged;
                    local |= result.IsLocal;
                    foreach (var line in chunk)
                    {
                        // Results are matched by trimmed text, not position, so lines with
                        // identical text get the same audio, and a line with no matching item
                        // keeps its old audio and is not counted in made.
                        var item = result.Items.FirstOrDefault(i => i.Text == line.Text.Trim());
                        if (item is null) continue;
                        if (item.Check == "warn") toCheck++;
                        var dir = ScriptAudioDir("pending");
                        // Each file gets a fresh GUID name, so older pending files are never
                        // overwritten.
                        var id = Guid.NewGuid();
                        var path = System.IO.Path.Combine(dir, id.ToString("N") + ".wav");
                        await System.IO.File.WriteAllBytesAsync(path, Convert.FromBase64String(item.AudioBase64)).ConfigureAwait(true);
                        line.LocalAudioPath = path;
                        line.AudioFileName = null;
                        line.DurationMs = item.DurationMs;
                        line.VoiceName ??= AvatarScriptVoiceOptions.FirstOrDefault(v => v.Code == byVoice.Key)?.Name;
                        // Marked dirty and not on the server, so the new audio has to be uploaded
                        // when the avatar is saved.
                        line.IsAudioDirty = true;
                        line.HasServerAudio = false;
                        made++;
                    }
                }
            AvatarScriptStatus = $"Đã tạo giọng {made} câu"
                                 + (local ? " bằng TTS máy này" + (toCheck > 0 ? $" · {toCheck} câu nên nghe lại trước khi live." : ".")
                                     : credits > 0 ? $" · −{credits} credit." : " (có sẵn, không tốn credit).");
            // The credit balance is refreshed only when this run charged credits.
            if (credits > 0) RefreshCreditsAsync();
        }
        catch (Exception ex)
        {
            // An exception stops the remaining chunks, but lines already written keep their new
            // audio.
            AvatarScriptStatus = ex.Message.Contains("INSUFFICIENT_CREDITS", StringComparison.OrdinalIgnoreCase)
                ? "Không đủ credit để tạo giọng AI." : "Không tạo được giọng AI: " + ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the busy flag is always cleared and the groups
            // redrawn.
            AvatarScriptBusy = false;
            NotifyScriptUi();
        }
    }

    [RelayCommand]
    private void PickAvatarScriptLineAudio()
    {
        var line = SelectedAvatarScriptLine;
        if (line is null || !CanEditAvatarScript) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn file ghi âm cho câu",
            Filter = "Âm thanh|*.wav;*.mp3;*.m4a;*.aac;*.ogg|Tất cả|*.*",
            CheckFileExists = true
        };
        // A cancelled dialog leaves the line unchanged.
        if (dialog.ShowDialog() != true) return;
        var info = new System.IO.FileInfo(dialog.FileName);
        // The limit is 15 MiB (15728640 bytes); a file of exactly that size is accepted.
        if (info.Length > 15728640L)
        {
            AvatarScriptStatus = "File âm thanh tối đa 15 MB.";
            return;
        }
        StopScriptAudio();
        // Choosing a file also switches the line to file source, without the reset that
        // SetAvatarScriptLineSource does.
        line.VoiceSource = "file";
        line.LocalAudioPath = dialog.FileName;
        line.AudioFileName = info.Name;
        line.DurationMs = WavDurationMs(dialog.FileName);
        line.HasServerAudio = false;     // file mới đang chờ lưu — máy chủ phải nhận lại
        line.IsAudioDirty = true;
        AvatarScriptStatus = "Đã chọn file — lưu avatar để tải lên.";
        NotifyScriptUi();
    }
}
