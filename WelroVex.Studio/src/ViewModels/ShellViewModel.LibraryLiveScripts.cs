/*
 * Backs the live shell with three groups of behaviour: flags and layout-tier switches the live
 * view binds to, a recorder that logs a broadcast run to local storage and uploads it to the
 * backend, and commands over the library's live scripts. A run starts in StartLiveRunRecording,
 * which resets the per-run counters and starts a DispatcherTimer. The clip, comment, reply, seller
 * and stream-health hooks append events only while a recorder exists and has not ended. Each timer
 * tick adds a metric, and every fifth tick uploads. Uploads send the start, then the batches in
 * sequence, then the end, and a shared in-flight flag keeps them from overlapping. Library
 * commands check permissions first, call the remote library, and then reload the script list so
 * the rows match the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
 /// <summary>
 /// Rows whose Id equals current become current. Next is set only on rows that are not current, so
 /// if both ids are equal the row shows as current and not next. A null argument clears that flag
 /// on every row.
 /// </summary>
 private void UpdatePlaylistProductStates(Guid? current,Guid? next)
 {
 foreach(var row in PlaylistProducts)
 {
 row.IsCurrent=current.HasValue&&row.Id==current.Value;
 row.IsNext=!row.IsCurrent&&next.HasValue&&row.Id==next.Value;
 }
 }

 /// <summary>
 /// Looks up the label in this order: the session clip row's product label, then the session clip's
 /// product name or title, then the file name without its extension. Paths compare
 /// case-insensitively.
 /// </summary>
 private string NextLabelOfClip(string path)
 {
 var row=SessionClipRows.FirstOrDefault(r=>string.Equals(r.LocalPath,path,StringComparison.OrdinalIgnoreCase));
 if(row!=null)return row.ProductLabel;
 var clip=_sessionClips.FirstOrDefault(c=>c.LocalPath!=null&&string.Equals(c.LocalPath,path,StringComparison.OrdinalIgnoreCase));
 return clip?.ProductName??clip?.Title??Path.GetFileNameWithoutExtension(path);
 }

 public bool IsLiveLayoutWide=>LiveLayoutTier==LiveLayoutWide;
 public bool IsLiveLayoutMedium=>LiveLayoutTier==LiveLayoutMedium;
 public bool IsLiveLayoutNarrow=>LiveLayoutTier==LiveLayoutNarrow;
 public bool IsLiveLayoutNotNarrow=>!IsLiveLayoutNarrow;
 public bool IsLiveLayoutNotWide=>!IsLiveLayoutWide;
 /// <summary>
 /// The medium layout shows three avatar clips, and the wide and narrow layouts show four.
 /// </summary>
 public int AvatarHostVisibleClips=>IsLiveLayoutMedium?3:4;
 public string MetricsCompactTip=>"RAM: "+MetricsRamValue+" · CPU: "+MetricsCpuValue;
 public bool IsLayerPanelExpanded=>RightPanelExpanded=="layer";
 public bool IsCommentPanelExpanded=>RightPanelExpanded=="comment";

 [RelayCommand]
 private void ToggleRightPanelExpand(string? panel)
 {
 // A non-empty panel name opens that panel only when no panel is expanded. Any call while a panel
 // is open, or any call with an empty name, collapses to "". For example, with "layer" open,
 // toggling "comment" first collapses, and a second toggle is needed to open comment.
 RightPanelExpanded=string.IsNullOrEmpty(panel)||RightPanelExpanded.Length>0 ? "" : panel!;
 }
 /// <summary>
 /// The compact AI tooltip joins the text chip, the voice chip and, when shown, the assistant chip,
 /// one per line, skipping blank ones.
 /// </summary>
 public bool ShowHubCompactChip=>!ShowHubFullChips; public bool AiStatusCompactAuto=>AiTextAuto||AiVoiceAuto; public string AiStatusCompactChip=>AiStatusCompactAuto?"Tự động":"Duyệt tay"; public string AiStatusCompactTip=>string.Join("\n",new[]{AiTextChip,AiVoiceChip,ShowAiAssistantChip?AiAssistantChip:null}.Where(x=>!string.IsNullOrWhiteSpace(x)));
 /// <summary>
 /// StartLiveRunRecording ends any active run first. If the recorder cannot be created because of
 /// an IO or access error, it quietly records nothing. It logs the clip already playing so the run
 /// opens with it. Stop records the average bitrate and the dropped-frame percent (30 of 6000
 /// frames gives 0.5). The comment-time map evicts its oldest entry past 500, and replies use it to
 /// compute latency. On SESSION_NOT_FOUND, RUN_NOT_FOUND or FORBIDDEN, uploads mark everything as
 /// sent so the run is dropped. Other failures leave data unsent for a later attempt.
 /// </summary>
 private static string LiveRunsRoot=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelroVex","runs"); private bool IsRunRecording=>_runRecorder is{IsEnded:false}; private void StartLiveRunRecording(HomeSessionCardVm card,string platform,DateTimeOffset startedUtc) { if(IsRunRecording)StopLiveRunRecording(); var auth=_authStore.Load(); try{_runRecorder=LiveRunRecorder.Start(LiveRunsRoot,Guid.NewGuid(),auth.WorkspaceId??"",card.Id,card.Title,platform,startedUtc,BuildRunConfigJson(platform));} catch(Exception ex) when (ex is IOException or UnauthorizedAccessException){_runRecorder=null;return;} _runCommentTimes.Clear();_runNextPriority=null;_runLastStreamState=null;_runBitrateSum=0;_runBitrateCount=0;_runLastHealth=null;_runTicks=0; if(_playlist.IsRunning){var cur=_playlist.CurrentPath;if(cur!=null)RunLogClip(cur);} _runTimer?.Stop();_runTimer=new DispatcherTimer{Interval=RunSampleInterval};_runTimer.Tick+=(_,_)=>_=OnRunTickAsync();_runTimer.Start();_ =UploadRunAsync(_runRecorder!); } private void StopLiveRunRecording() { _runTimer?.Stop();_runTimer=null;var run=_runRecorder;if(run==null||run.IsEnded)return;var health=_runLastHealth;if(health!=null&&health.TotalFrames>0)run.SetStreamQuality(_runBitrateCount>0?(int)(_runBitrateSum/_runBitrateCount):0,100.0*health.DroppedFrames/health.TotalFrames);run.Log(new LiveRunEvent{Type="stream",Reason="stop"});run.End(DateTimeOffset.UtcNow);_ =UploadRunAsync(run);RefreshLiveRunsIfShown(); } private string BuildRunConfigJson(string platform) { var prices=(_sessionLiveScript?.ProductPrices??Array.Empty<RemoteLiveScriptProductPrice>()).ToDictionary(p=>p.ProductId,p=>p.PriceLabel); return JsonSerializer.Serialize(new { platform, script=_sessionLiveScript?.Name,scriptId=_sessionLiveScript?.Id,avatar=_sessionLiveScript?.AvatarName,language=_sessionLiveScript?.Language, hostMode=_sessionHostMode,broadcastMode=IsBroadcastModeAi?"ai":"seller",replyMode=_sessionReplyMode,voiceReplyMode=_sessionAi.VoiceReplyMode,commentRateHour=_sessionAi.ReplyRatePerHour,contentRateHour=_sessionAi.VoiceReplyRatePerHour,autoSwitchClip=_sessionAi.AutoSwitchClip,insertVoiceNextClip=_sessionAi.InsertVoiceNextClip,assistantReply=_sessionAi.AssistantReply,voiceCode=HostVoiceCode,clips=_sessionClips.Count,shopeeLiveId=ShopeeLiveId, products=SessionProducts.Select(p=>new{id=p.Id,name=p.Name,price=prices.TryGetValue(p.Id,out var pr)?pr:SessionProductData(p.Id)?.PriceLabel}).ToList() }, new JsonSerializerOptions(JsonSerializerDefaults.Web)); } private void RunLog(LiveRunEvent e){if(!IsRunRecording)return;_runRecorder!.Log(e with{Platform=e.Platform??_runRecorder.Platform});} private void RunLogClip(string path){if(!IsRunRecording)return;var clip=_sessionClips.FirstOrDefault(c=>c.LocalPath!=null&&string.Equals(c.LocalPath,path,StringComparison.OrdinalIgnoreCase));var (clipTitle,clipRole)=_sessionClipCodes.TryGetValue(path,out var pre)?pre:(clip?.Title??Path.GetFileNameWithoutExtension(path),"");var reason=_runNextPriority is {} np&&string.Equals(np.Item1,path,StringComparison.OrdinalIgnoreCase)?np.Item2:"Xoay vòng";_runNextPriority=null;RunLog(new LiveRunEvent{Type="clip",Clip=clipTitle,Role=clipRole.Length>0?clipRole:null,ProductId=clip?.ProductId,ProductName=clip?.ProductName,Reason=reason});} private void RunLogComment(string author,string message,SessionProductVm? product,bool question){if(!IsRunRecording)return;_runCommentTimes[CommentKey(author,message)]=DateTimeOffset.UtcNow;if(_runCommentTimes.Count>500)_runCommentTimes.Remove(_runCommentTimes.MinBy(kv=>kv.Value).Key);RunLog(new LiveRunEvent{Type="comment",Author=author,Text=message,ProductId=product?.Id,ProductName=product?.Name,Question=question});} private void RunLogReply(string? author,string? comment,string reply,string mode,Guid? productId,string? productName,string? warning=null){if(!IsRunRecording)return;int? latency=null;if(author!=null&&comment!=null&&_runCommentTimes.TryGetValue(CommentKey(author,comment),out var t0))latency=(int)Math.Min(int.MaxValue,(DateTimeOffset.UtcNow-t0).TotalMilliseconds);var credits=_runLastCredits;_runLastCredits=0;RunLog(new LiveRunEvent{Type="reply",Author=author,Text=comment,Reply=reply,Mode=mode,ProductId=productId,ProductName=productName??SessionProducts.FirstOrDefault(p=>p.Id==productId)?.Name,LatencyMs=latency,Credits=credits<=0?null:credits,Warning=string.IsNullOrWhiteSpace(warning)?null:warning});} private void RunLogSeller(string what,Guid? productId=null,string? productName=null){RunLog(new LiveRunEvent{Type="seller",Reason=what,ProductId=productId,ProductName=productName});} private static string CommentKey(string author,string message)=>$"{author.Trim()}|{message.Trim()}"; private void RunOnStreamHealth(StreamHealth h){ObserveShopeeStreamHealth(h);if(!IsRunRecording)return;_runLastHealth=h;if(h.BitrateKbps>0){_runBitrateSum+=h.BitrateKbps;_runBitrateCount++;}var state=h.State;if(state is {Length:>0} && state!=_runLastStreamState){if(state is "reconnecting" or "failed" || (state=="live"&&_runLastStreamState=="reconnecting"))RunLog(new LiveRunEvent{Type="stream",Reason=state=="live"?"reconnected":state});_runLastStreamState=state;}} private async Task OnRunTickAsync(){var run=_runRecorder;if(run is not {IsEnded:false})return;int? viewers=null;long? likes=null;if(run.Platform=="youtube"&&await _youtubeChat.GetLiveStatsAsync().ConfigureAwait(true) is{} stats){viewers=stats.ConcurrentViewers;likes=stats.Likes;}if(run!=_runRecorder||run.IsEnded)return;run.AddMetric(new LiveRunMetric{Viewers=viewers,Likes=likes,CommentsPerMin=run.CommentsInLastSeconds(60),BitrateKbps=_runLastHealth?.BitrateKbps});var health=_runLastHealth;if(health!=null&&health.TotalFrames>0)run.SetStreamQuality(_runBitrateCount>0?(int)(_runBitrateSum/_runBitrateCount):0,100.0*health.DroppedFrames/health.TotalFrames);if(++_runTicks%5==0)await UploadRunAsync(run).ConfigureAwait(true);} private async Task<bool> UploadRunAsync(LiveRunRecorder run){if(_runUploading)return false;var state=_authStore.Load(); if(string.IsNullOrWhiteSpace(state.AccessToken)||string.IsNullOrWhiteSpace(BackendUrl)||!Guid.TryParse(run.WorkspaceId.Length>0?run.WorkspaceId:state.WorkspaceId,out var ws))return false;if(run.WorkspaceId.Length>0&&!string.Equals(run.WorkspaceId,state.WorkspaceId,StringComparison.OrdinalIgnoreCase))return false;_runUploading=true;try{try{if(!run.StartSent){await _liveRunApi.StartRunAsync(BackendUrl,state.AccessToken,ws,run).ConfigureAwait(true);run.MarkStartSent();}while(run.NextBatch() is{} batch){await _liveRunApi.SendBatchAsync(BackendUrl,state.AccessToken,ws,run.RunId,batch).ConfigureAwait(true);run.MarkBatchSent(batch.Seq);}if(run.IsEnded&&!run.EndSent){await _liveRunApi.EndRunAsync(BackendUrl,state.AccessToken,ws,run.RunId,run.EndedUtc!.Value,run.Summary).ConfigureAwait(true);run.MarkEndSent();}return true;}catch(LiveRunApiException ex) when (ex.Code is "SESSION_NOT_FOUND" or "RUN_NOT_FOUND" or "FORBIDDEN"){if(!run.StartSent)run.MarkStartSent();if(run.IsEnded)run.MarkEndSent();while(run.NextBatch() is{} skip)run.MarkBatchSent(skip.Seq);return false;}catch(Exception ex) when (ex is LiveRunApiException or HttpRequestException or TaskCanceledException or IOException or InvalidOperationException){return false;}}finally{_runUploading=false;}} private async Task FlushPendingLiveRunsAsync(){if(_pendingRunsFlushed)return;_pendingRunsFlushed=true;IReadOnlyList<LiveRunRecorder> pending;try{pending=await Task.Run(()=>LiveRunRecorder.LoadPending(LiveRunsRoot,7)).ConfigureAwait(true);}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException){return;}foreach(var run in pending.Where(r=>_runRecorder==null||r.RunId!=_runRecorder.RunId))await UploadRunAsync(run).ConfigureAwait(true);}
 public ObservableCollection<LibraryLiveScriptRowVm> LibraryLiveScripts { get; } = new();
 /// <summary>
 /// The empty state appears only after loading finishes, so the placeholder does not flash while
 /// the list is being fetched.
 /// </summary>
 public bool LibraryScriptsEmpty => !IsLibraryScriptsLoading&&LibraryLiveScripts.Count==0;

 /// <summary>
 /// The wording depends on whether a search filter is active.
 /// </summary>
 public string LibraryScriptsEmptyText => IsLibrarySearching
 ? "Không có kịch bản nào khớp từ khóa."
 : "Chưa có kịch bản live — tạo kịch bản từ avatar có sẵn hoặc tải video của host lên.";

 /// <summary>
 /// Returns the thumbnail of the matching home avatar sample. Returns null when the id is blank, no
 /// sample matches, or the sample has no thumbnail.
 /// </summary>
 private ImageSource? LiveScriptPosterFor(string? avatarId)
 {
 if(string.IsNullOrWhiteSpace(avatarId))return null;
 var s=HomeAvatarSamples.FirstOrDefault(a=>a.Id==avatarId);
 return s?.HasThumbnail==true?s.Thumbnail:null;
 }

 private async Task<IReadOnlyList<RemoteLiveScriptListItem>> LoadLiveScriptListAsync()
 {
 // Returns an empty list without calling the server when the remote library is not configured or
 // its workspace id is not a GUID.
 if(!_remoteLibrary.IsConfigured||!Guid.TryParse(_remoteLibrary.WorkspaceId,out _))return Array.Empty<RemoteLiveScriptListItem>();
 return await _remoteLibrary.ListLiveScriptsAsync().ConfigureAwait(true);
 }

 private async Task LoadLibraryLiveScriptsAsync()
 {
 if(!_remoteLibrary.IsConfigured||!Guid.TryParse(_remoteLibrary.WorkspaceId,out _))return;
 IsLibraryScriptsLoading=true;
 // On failure, the error message goes to LibraryStatus, the previous source list stays in place
 // and nav counts are not refreshed. In both cases the loading flag is cleared and the visible
 // lists are rebuilt from the source.
 try{var scripts=await LoadLiveScriptListAsync().ConfigureAwait(true);_libraryScriptSource=scripts.ToList();_libraryScriptsLoaded=true;NotifyHomeNavCounts();}catch(Exception ex){LibraryStatus=ex.Message;}finally{IsLibraryScriptsLoading=false;}RefreshLibraryLists();
 }

 [RelayCommand]
 private void LibraryCreateLiveScript()
 {
 if(DenyWithout(PermScriptsEdit))return;
 // Clears any follow-up purpose left by an earlier CreateSessionWithScript before showing the
 // avatar mode chooser.
 _liveScriptThen=null;
 ShowAvatarModeChooser=true;
 }

 public bool CanCreateSessionWithScript=>CanManageSessions&&CanEditScripts;

 [RelayCommand]
 private void CreateSessionWithScript()
 {
 // Both permissions are required, and the command stops as soon as either check denies.
 if(DenyWithout(PermSessionsManage)||DenyWithout(PermScriptsEdit))return;
 _liveScriptThen=LiveScriptPickerPurpose.CreateSession;
 ShowAvatarModeChooser=true;
 }

 [RelayCommand]
 private Task LibraryEditLiveScriptAsync(LibraryLiveScriptRowVm? row)
 {
 if(DenyWithout(PermScriptsEdit))return Task.CompletedTask;
 // Opens the script window in the row's stored mode; a null row does nothing.
 return row is null?Task.CompletedTask:OpenLiveScriptWindowAsync(row.Id,row.Script.Mode);
 }

 [RelayCommand]
 private async Task LibraryRefreshLiveScriptAsync(LibraryLiveScriptRowVm? row)
 {
 if(row==null||!IsAuthenticated)return;
 // A missing server connection produces only a warning; an unauthenticated user or a null row
 // returns silently.
 if(!_remoteLibrary.IsConfigured){Services.Notify.Warning("Chưa kết nối máy chủ.");return;}
 try
 {
 IsBusy=true;BusyMessage="Đang tải lại kịch bản…";
 var script=await _remoteLibrary.GetLiveScriptAsync(row.Id).ConfigureAwait(true);
 BusyMessage="Đang tải lại sản phẩm…";
 await LoadWorkspaceProductsAsync(true).ConfigureAwait(true);
 // Asset ids are collected in a case-insensitive set, so a clip used by both the avatar and the
 // script is evicted and downloaded once.
 var assets=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 if(!string.IsNullOrWhiteSpace(script.AvatarId))
 {
 BusyMessage="Đang tải lại avatar…";
 var avatar=await _remoteLibrary.GetAiAvatarAsync(script.AvatarId).ConfigureAwait(true);
 foreach(var clip in(avatar?.Clips??Array.Empty<RemoteAiAvatarClipDto>()))if(!string.IsNullOrWhiteSpace(clip.AssetId))assets.Add(clip.AssetId);
 }
 foreach(var item in script.Clips)if(!string.IsNullOrWhiteSpace(item.AssetId))assets.Add(item.AssetId);
 int done=0;
 // Each asset's cache entry is evicted before its download, which forces a fresh copy rather than
 // reusing the cached file. The progress text counts up, for example 2/5 for the second of five
 // assets.
 foreach(var assetId in assets){done++;BusyMessage=$"Đang tải video {done}/{assets.Count}…";_catalogCache.EvictAsset(assetId);await TryDownloadCatalogAssetAsync(assetId,".mp4").ConfigureAwait(true);}
 // Reloads the list so the row reflects the refreshed script. Any failure in the steps above skips
 // this and shows an error, and the busy state is always cleared.
 await LoadLibraryLiveScriptsAsync().ConfigureAwait(true);
 Notify.Success("Đã tải lại kịch bản, sản phẩm và video avatar.");
 }
 catch(Exception ex){Notify.Error(ex.Message,"Tải lại kịch bản thất bại");}
 finally{IsBusy=false;BusyMessage="";}
 }

 [RelayCommand]
 private Task LibraryCreateSessionFromLiveScriptAsync(LibraryLiveScriptRowVm? row)
 {
 if(DenyWithout(PermSessionsManage))return Task.CompletedTask;
 return row is null
 ? Task.CompletedTask
 : CreateSessionFromLiveScriptAsync(row.Id, row.Name);
 }

 [RelayCommand]
 private async Task LibraryDuplicateLiveScriptAsync(LibraryLiveScriptRowVm? row)
 {
 if(DenyWithout(PermScriptsEdit))return;
 if(row == null)return;
 // Offers the current name with " (bản sao)" appended as the default. A null result means the
 // prompt was cancelled, and nothing is duplicated.
 var name=await RequestTextAsync("Nhân bản kịch bản","Tên kịch bản mới", row.Name+" (bản sao)","Nhân bản").ConfigureAwait(true);
 if(name == null)return;
 try
 {
 // On success, the new script's name is reported and the list is reloaded. Any error message is
 // shown in LibraryStatus.
 var copy=await _remoteLibrary.DuplicateLiveScriptAsync(row.Id,name).ConfigureAwait(true);
 LibraryStatus="Đã tạo "+copy.Name+".";
 await LoadLibraryLiveScriptsAsync().ConfigureAwait(true);
 }catch(Exception ex){LibraryStatus=ex.Message;}
 }
}
