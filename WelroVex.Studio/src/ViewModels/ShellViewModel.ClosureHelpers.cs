/*
 * Each nested class holds state that the calling code sets through public fields and exposes one
 * or more small methods used as predicates, projections or callbacks over view-model collections.
 * Most carry an owner reference back to ShellViewModel, reading its state or writing its
 * properties and calling its methods. Two of them run over time: one waits out a delay and
 * persists the scene layout only if no newer request has bumped the owner's generation counter,
 * and one polls a Shopee live session every 20 seconds until it ends or is cancelled. The
 * layer-order and diagram builders assemble ordered lists from their shared fields across several
 * calls.
 */
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private sealed partial class BusyProgressUpdate
    {
        /// <summary>
        /// View model whose busy-state properties ApplyBusyProgress overwrites; every field must be
        /// set before the call.
        /// </summary>
        public ShellViewModel owner;
        public double progress;
        public bool fromServer;
        public string name;
        public int safeIndex;
        public int safeTotal;

        /// <summary>
        /// The headline comes from the owner's pending server-download count, not from fromServer,
        /// so the two can disagree. Progress is clamped into [0, 1], e.g. 1.3 shows as 1 and -0.2
        /// as 0, and the bar is always switched to determinate. Only fromServer adds the download
        /// prefix to the index/total text.
        /// </summary>
        internal void ApplyBusyProgress()
        {
            this.owner.BusyMessage = this.owner._busyServerDownloads > 0
                ? $"Đang tải {this.owner._busyServerDownloads} file từ máy chủ (chỉ lần đầu)"
                : "Đang mở tài nguyên từ máy";
            this.owner.BusyIsIndeterminate = false;
            this.owner.BusyProgress = Math.Clamp(this.progress, 0d, 1d);
            this.owner.BusyProgressText = this.fromServer
                ? $"Tải về: {this.name}  ·  {this.safeIndex}/{this.safeTotal}"
                : $"{this.name}  ·  {this.safeIndex}/{this.safeTotal}";
        }
    }

    private sealed class LiveRunMetricSelector
    {
        public bool useViewers;

        public LiveRunMetricSelector()
        {
        }

        /// <summary>
        /// With useViewers false the result is AvgComments; otherwise it is AvgViewers, where a
        /// missing viewer average counts as 0 rather than being skipped.
        /// </summary>
        internal double ValueOf(LiveRunHourStat h)
        {
            if (!this.useViewers)
            {
                return h.AvgComments;
            }

            return h.AvgViewers.GetValueOrDefault();
        }
    }

    private sealed class RunCampaignMatcher
    {
        public LiveRunInfo run;

        public RunCampaignMatcher()
        {
        }

        /// <summary>
        /// Two ids match when both are null or both hold the same Guid, so an option with no id
        /// selects runs with no campaign. A null on only one side is a mismatch.
        /// </summary>
        internal bool Matches(AnalyticsFilterOption option)
        {
            Guid? optionId = option.Id;
            Guid? campaignId = this.run.CampaignId;
            if (optionId.HasValue != campaignId.HasValue)
            {
                return false;
            }

            if (!optionId.HasValue)
            {
                return true;
            }

            return optionId.GetValueOrDefault() == campaignId.GetValueOrDefault();
        }
    }

    private sealed class ClipRowMediaMatcher
    {
        public SessionClipRowVm row;

        public ClipRowMediaMatcher()
        {
        }

        /// <summary>
        /// Ordinal, case-insensitive path comparison, so "C:\A.mp4" and "c:\a.MP4" match; two null
        /// paths also count as equal.
        /// </summary>
        internal bool Matches(MediaCardVm c)
        {
            return string.Equals(c.LocalPath, this.row.LocalPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ProductGroupMatcher
    {
        public Guid? productId;
        public Guid id;

        public ProductGroupMatcher()
        {
        }

        /// <summary>
        /// Same null rule as the campaign matcher: both null matches, one null does not.
        /// </summary>
        internal bool MatchesGroup(AvatarProductGroupVm x)
        {
            Guid? groupProductId = x.ProductId;
            Guid? wantedProductId = this.productId;
            if (groupProductId.HasValue != wantedProductId.HasValue)
            {
                return false;
            }

            if (!groupProductId.HasValue)
            {
                return true;
            }

            return groupProductId.GetValueOrDefault() == wantedProductId.GetValueOrDefault();
        }

        /// <summary>
        /// Uses id, not productId; the two fields are set independently and serve different
        /// lookups.
        /// </summary>
        internal bool MatchesProduct(ApiWorkspaceProduct x)
        {
            return x.Id == this.id;
        }
    }

    private sealed class SessionProductIdMatcher
    {
        public Guid id;

        public SessionProductIdMatcher()
        {
        }

        internal bool Matches(SessionProductVm p)
        {
            return p.Id == this.id;
        }
    }

    /// <summary>
    /// KeyOf and ToPackPrice index the dictionary directly and throw KeyNotFoundException for an
    /// unknown id, so each must only see items that passed HasProduct or HasPrice.
    /// </summary>
    private sealed class PackProductKeyMap
    {
        public Dictionary<Guid, string> productKey;

        public PackProductKeyMap()
        {
        }

        internal bool HasProduct(RemoteAvatarScriptProduct p)
        {
            return this.productKey.ContainsKey(p.Id);
        }

        internal string KeyOf(RemoteAvatarScriptProduct p)
        {
            return this.productKey[p.Id];
        }

        internal bool HasPrice(RemoteLiveScriptProductPrice x)
        {
            return this.productKey.ContainsKey(x.ProductId);
        }

        internal ValraLinProductPrice ToPackPrice(RemoteLiveScriptProductPrice x)
        {
            return new ValraLinProductPrice(this.productKey[x.ProductId], x.PriceLabel);
        }
    }

    private sealed class WorkspaceProductIdMatcher
    {
        public Guid id;

        public WorkspaceProductIdMatcher()
        {
        }

        internal bool Matches(ApiWorkspaceProduct x)
        {
            return x.Id == this.id;
        }
    }

    private sealed class MissingScriptStepBuilder
    {
        public string prefix;
        public HashSet<string> has;

        public MissingScriptStepBuilder()
        {
        }

        /// <summary>
        /// The code is prefix + letter + "1", e.g. prefix "S" and letter "B" give "SB1". The
        /// transcript is the third item of the first required role whose first item equals letter;
        /// First throws if no role has that letter.
        /// </summary>
        internal AvatarScriptStepVm CreateMissingStep(string letter)
        {
            return new AvatarScriptStepVm
            {
                Code = this.prefix + letter + "1",
                Label = "Chưa có · " + AvatarScriptKindLabel(letter),
                IsMissing = true,
                Transcript = AvatarScriptRequiredRoles.First(r => r.Item1 == letter).Item3
            };
        }

        /// <summary>
        /// A role counts as missing when its kind is absent from has; the comparison uses whatever
        /// comparer has was built with.
        /// </summary>
        internal bool IsMissing((string kind, string prefix, string defaultUtterance) r)
        {
            return !this.has.Contains(r.kind);
        }
    }

    private sealed class ProductPriceMatcher
    {
        public Guid productId;

        public ProductPriceMatcher()
        {
        }

        internal bool Matches(RemoteLiveScriptProductPrice x)
        {
            return x.ProductId == this.productId;
        }
    }

    private sealed class ProductNameMatcher
    {
        public string productName;

        public ProductNameMatcher()
        {
        }

        /// <summary>
        /// Plain == on names: ordinal and case-sensitive. MatchesExisting applies the identical
        /// test.
        /// </summary>
        internal bool Matches(SessionProductVm p)
        {
            return p.Name == this.productName;
        }

        internal bool MatchesExisting(SessionProductVm p)
        {
            return p.Name == this.productName;
        }
    }

    /// <summary>
    /// Debounces scene persistence. gen is the generation captured when the request was scheduled;
    /// if the owner's _scenePersistGen changes during the wait, this instance does nothing, so only
    /// the newest request writes.
    /// </summary>
    private sealed class ScenePersistDebounce
    {
        public int delayMs;
        public int gen;
        public ShellViewModel owner;
        public Action persistAction;

        public ScenePersistDebounce()
        {
        }

        internal async Task RunAsync()
        {
            try
            {
                // ConfigureAwait(false) resumes off the UI thread, which is why the counter is
                // read with Volatile.Read and the save is dispatched.
                await Task.Delay(this.delayMs).ConfigureAwait(false);
                if (this.gen != Volatile.Read(in this.owner._scenePersistGen))
                {
                    return;
                }

                // With no current application or dispatcher (e.g. during shutdown) nothing is
                // persisted.
                Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null)
                {
                    return;
                }

                // Creates the delegate once and reuses it on later runs.
                if (this.persistAction == null)
                {
                    this.persistAction = this.PersistIfCurrent;
                }

                // Awaiting lets exceptions thrown by PersistIfCurrent reach the empty catch below
                // instead of going unobserved.
                await dispatcher.InvokeAsync(this.persistAction);
            }
            catch
            {
            }
        }

        internal void PersistIfCurrent()
        {
            // Checked again on the UI thread because a newer request can bump the counter between
            // the background check and this dispatched call.
            if (this.gen != Volatile.Read(in this.owner._scenePersistGen))
            {
                return;
            }

            // The layout snapshot runs first. A catalog failure is swallowed here, while a
            // snapshot failure propagates to the awaiting RunAsync, which discards it.
            this.owner.SnapshotSceneLayoutToStore(saveDisk: true, pushCloud: true);
            try
            {
                this.owner.PersistLibraryCatalog();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// ordered and used are shared across calls: used records every placed key so each layer lands
    /// in ordered at most once, whichever append or prepend placed it first.
    /// </summary>
    private sealed class LayerOrderBuilder
    {
        public ShellViewModel owner;
        public Dictionary<string, SceneLayerVm> byKey;
        public List<SceneLayerVm> ordered;
        public HashSet<string> used;
        public string? prevKey;

        public LayerOrderBuilder()
        {
        }

        internal bool IsActiveText(TextLayerDocument t)
        {
            return string.Equals(t.Key, this.owner.ActiveTextKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds matches in dictionary enumeration order, skipping keys already placed.
        /// </summary>
        internal void AppendMatching(Func<SceneLayerVm, bool> pred)
        {
            foreach (SceneLayerVm item in this.byKey.Values.Where(pred))
            {
                if (this.used.Add(item.Key))
                {
                    this.ordered.Add(item);
                }
            }
        }

        /// <summary>
        /// Matches are collected first and then inserted at index 0 from last to first, so the
        /// block keeps its relative order at the front; e.g. matches [A, B, C] before [X] gives [A,
        /// B, C, X].
        /// </summary>
        internal void PrependMatching(Func<SceneLayerVm, bool> pred)
        {
            List<SceneLayerVm> matches = (from l in this.byKey.Values.Where(pred)
                                          where !this.used.Contains(l.Key)
                                          select l).ToList();
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                this.used.Add(matches[i].Key);
                this.ordered.Insert(0, matches[i]);
            }
        }

        /// <summary>
        /// Needs an exact case-insensitive key match with prevKey and an unlocked layer; a null
        /// prevKey matches no layer that has a key.
        /// </summary>
        internal bool IsPreviousUnlocked(SceneLayerVm l)
        {
            return string.Equals(l.Key, this.prevKey, StringComparison.OrdinalIgnoreCase) && !l.Locked;
        }
    }

    private sealed class LayerGroupMatcher
    {
        public LayerGroupDocument g;
        public ShellViewModel.LayerOrderBuilder builder;

        public LayerGroupMatcher()
        {
        }

        /// <summary>
        /// A layer qualifies only if it is decor, has media that is neither video nor background,
        /// and its rule's GroupId equals g.Id. When RuleFor returns null, null is compared with
        /// g.Id.
        /// </summary>
        internal bool IsGroupDecor(SceneLayerVm l)
        {
            return l.IsDecor && l.Media is { IsVideo: false, IsBackground: false } && this.builder.owner.RuleFor(l.Key)?.GroupId == this.g.Id;
        }
    }

    private sealed class LayerCardContext
    {
        public ShellViewModel owner;
        public string sourceId;
        public MediaCardVm card;
        public Func<SceneLayerVm, bool> layerMatcher;

        public LayerCardContext()
        {
        }

        /// <summary>
        /// Reference equality: only a layer holding this exact card instance matches.
        /// </summary>
        internal bool MatchesCard(SceneLayerVm l)
        {
            return l.Media == this.card;
        }
    }

    private sealed class LayerTransformContext
    {
        public LayerCardContext context;
        public MediaLibraryItem item;
        public int cw;
        public int ch;

        public LayerTransformContext()
        {
        }

        /// <summary>
        /// Norms are fractions of the canvas size. A width or height of 0.01 or less falls back to
        /// 0.28 and is then clamped to [0.04, 8.0]. For example, NormW 0 on a
        /// 1920 px canvas gives 537.6 px. X and Y are not clamped.
        /// </summary>
        internal (double X, double Y, double W, double H) ComputeRect()
        {
            return (item.NormX * this.cw,
                item.NormY * this.ch,
                Math.Clamp(item.NormW > 0.01 ? item.NormW : 0.28, 0.04, 8.0) * this.cw,
                Math.Clamp(item.NormH > 0.01 ? item.NormH : 0.28, 0.04, 8.0) * this.ch);
        }

        /// <summary>
        /// Rotation is sent as 0 with both optional values null. Any failure is swallowed, so the
        /// layer simply keeps its previous transform.
        /// </summary>
        internal async Task ApplyTransformAsync()
        {
            (double X, double Y, double W, double H) t = this.ComputeRect();
            try
            {
                await this.context.owner.SetTurnedTransformAsync(
                    new SetTransformRequest(this.context.sourceId, t.X, t.Y, t.W, t.H, 0, null, null),
                    default).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        internal void ProbeAspect()
        {
            MediaAspectProbe.ApplyToItem(this.item);
        }

        internal void ApplyOriginalNorms()
        {
            this.context.owner.ApplyNewLayerOriginalNorms(this.item);
        }

        /// <summary>
        /// The matcher is created once and cached on the shared context. The first layer whose
        /// Media is this card receives all four norms from the item. The refresh callback runs
        /// whether or not a layer was found, and is skipped if unset.
        /// </summary>
        internal void SyncLayerNorms()
        {
            this.context.layerMatcher ??= this.context.MatchesCard;
            SceneLayerVm? sceneLayerVm = this.context.owner.SceneLayers.FirstOrDefault(this.context.layerMatcher);
            if (sceneLayerVm != null)
            {
                sceneLayerVm.NormX = this.item.NormX;
                sceneLayerVm.NormY = this.item.NormY;
                sceneLayerVm.NormW = this.item.NormW;
                sceneLayerVm.NormH = this.item.NormH;
            }

            this.context.owner.RequestPreviewLayerChromeRefresh?.Invoke();
        }
    }

    private sealed class DiagramSectionBuilder
    {
        public IReadOnlyList<DiagramLane> lanes;
        public string? order;
        public ShellViewModel owner;

        public DiagramSectionBuilder()
        {
        }

        internal void AddSection(string title, IReadOnlyList<SessionClipInfo> clips, bool shared)
        {
            // shared selects the overlay scope; otherwise only main-scope lanes are used.
            DiagramScope scope = (shared ? DiagramScope.SharedOverlay : DiagramScope.Main);
            List<DiagramLane> scopeLanes = (from l in this.lanes
                                            where l.Scope == scope
                                            select l).ToList();
            // A section is skipped only when the scope has neither lanes nor clips; lanes with no
            // clips still yield a section of empty lanes.
            if (scopeLanes.Count == 0 && clips.Count == 0)
            {
                return;
            }

            // Each lane receives the clips whose LaneOf result equals it. A clip whose lane lies
            // in the other scope is neither placed in a lane nor counted as unassigned below.
            List<SessionDiagramLaneVm> laneVms = (from l in scopeLanes
                                                  select new SessionDiagramLaneVm(l, (from c in clips
                                                                                      where ScriptDiagram.LaneOf(this.order, c.Kind, c.IsSilent, shared) == l
                                                                                      select this.owner.SessionDiagramTile(c)).ToList())).ToList();
            // Clips with no lane at all are gathered here, each becoming its own tile.
            List<SessionDiagramTileVm> unassignedTiles = (from c in clips
                                                          where ScriptDiagram.LaneOf(order, c.Kind, c.IsSilent, shared) == null
                                                          select this.owner.SessionDiagramTile(c)).ToList();
            if (unassignedTiles.Count > 0)
            {
                // The catch-all lane has a null lane descriptor and always comes last, after the
                // scope's real lanes.
                laneVms.Add(new SessionDiagramLaneVm(null, unassignedTiles));
            }

            this.owner.SessionDiagramSections.Add(new SessionDiagramSectionVm(title, laneVms));
        }
    }

    /// <summary>
    /// A clip's diagram tile: its code from the session's clip codes, its length from the clip's
    /// file and, when that file is in the library, that card's thumbnail. Paths compare ordinally
    /// and ignore case. A clip without a local file has no code and no length.
    /// </summary>
    private SessionDiagramTileVm SessionDiagramTile(SessionClipInfo c)
    {
        var code = c.LocalPath is { } p && _sessionClipCodes.TryGetValue(p, out var pre) ? pre.Item1 : "";
        var card = AvatarLibrary.FirstOrDefault(m => string.Equals(m.LocalPath, c.LocalPath, StringComparison.OrdinalIgnoreCase));
        var seconds = ReplyTiming.ClipSeconds(c.LocalPath, 0);
        // Seconds use format "0.#", e.g. 12.34 gives "12.3 s" and 5 gives "5 s"; zero or less
        // gives an empty length. A clip with no library card gets a null thumbnail.
        return new SessionDiagramTileVm(code, c.Title, c.LocalPath, seconds > 0 ? $"{seconds:0.#} s" : "", card?.Thumbnail);
    }

    /// <summary>
    /// Splits AddSection's inline queries into separate methods, reading order and owner through
    /// section; the lane rules are the same.
    /// </summary>
    private sealed class DiagramLaneBuilder
    {
        public DiagramScope scope;
        public IReadOnlyList<SessionClipInfo> clips;
        public bool shared;
        public ShellViewModel.DiagramSectionBuilder section;

        public DiagramLaneBuilder()
        {
        }

        internal bool InScope(DiagramLane l)
        {
            return l.Scope == this.scope;
        }

        internal SessionDiagramLaneVm BuildLane(DiagramLane l)
        {
            return new SessionDiagramLaneVm(l, (from c in this.clips
                                                where ScriptDiagram.LaneOf(this.section.order, c.Kind, c.IsSilent, this.shared) == l
                                                select this.section.owner.SessionDiagramTile(c)).ToList());
        }

        internal bool IsUnassigned(SessionClipInfo c)
        {
            return ScriptDiagram.LaneOf(section.order, c.Kind, c.IsSilent, shared) == null;
        }
    }

    private sealed class StatusTextUpdate
    {
        public string text;
        public ShellViewModel owner;

        public StatusTextUpdate()
        {
        }

        /// <summary>
        /// Both chat-status properties receive the same text.
        /// </summary>
        internal void Apply()
        {
            this.owner.YoutubeChatStatusText = this.text;
            this.owner.CommentStatusText = this.text;
        }
    }

    private sealed class CommentRemoteEnd
    {
        public string code;
        public ShellViewModel owner;

        public CommentRemoteEnd()
        {
        }

        /// <summary>
        /// The end reason is "comment:" followed by the code, e.g. "comment:X".
        /// </summary>
        internal Task HandleAsync()
        {
            return this.owner.HandleShopeeRemoteEndAsync("comment:" + this.code);
        }
    }

    private sealed class SelectedProductMatcher
    {
        public Guid productId;

        public SelectedProductMatcher()
        {
        }

        internal bool Matches(ApiWorkspaceProduct x)
        {
            return x.Id == this.productId;
        }
    }

    /// <summary>
    /// Every field must be set before PollAsync; ct is the only way to stop the loop other than the
    /// session ending.
    /// </summary>
    private sealed class ShopeeLiveStatusPoller
    {
        public CancellationToken ct;
        public ShellViewModel owner;
        public string token;
        public Guid ws;
        public Guid liveId;
        public Func<Task> statusPollEndHandler;

        public ShopeeLiveStatusPoller()
        {
        }

        internal async Task PollAsync()
        {
            // tick counts completed delays; metrics are fetched on even ticks, so roughly every 40
            // seconds while status is checked every 20.
            int tick = 0;
            while (!this.ct.IsCancellationRequested)
            {
                try
                {
                    // The delay observes ct; cancelling it throws OperationCanceledException,
                    // which the outer handler turns into a return.
                    await Task.Delay(TimeSpan.FromSeconds(20), this.ct).ConfigureAwait(false);
                    tick++;
                    try
                    {
                        ApiShopeeLiveSession session = await this.owner._apiClient.ShopeeGetLiveStatusAsync(
                            this.owner.BackendUrl, this.token, this.ws, this.liveId, this.ct).ConfigureAwait(false);
                        // On an "ended" status (case-insensitive) the end handler is queued on the
                        // UI thread without being awaited, and polling stops even when no
                        // dispatcher exists.
                        if (string.Equals(session.Status, "ended", StringComparison.OrdinalIgnoreCase))
                        {
                            Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
                            if (dispatcher != null)
                            {
                                this.statusPollEndHandler ??= this.HandleStatusPollEndAsync;
                                dispatcher.BeginInvoke(this.statusPollEndHandler);
                            }

                            return;
                        }
                    }
                    catch (Exception ex) when (ex.Message is "LIVE_SESSION_NOT_FOUND"
                                                   or "SHOPEE_LIVE_SESSION_NOT_FOUND"
                                                   or "LIVE_SESSION_ENDED"
                                                   or "SHOP_NOT_FOUND"
                                                   or "SHOPEE_LIVESTREAM_UNAVAILABLE")
                    {
                        // These exact, case-sensitive error messages end polling, with the message
                        // passed along as the end code.
                        StatusRemoteEnd notice = new StatusRemoteEnd
                        {
                            poller = this,
                            code = ex.Message
                        };
                        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
                        if (dispatcher != null)
                        {
                            dispatcher.BeginInvoke(new Func<Task>(notice.HandleAsync));
                        }

                        return;
                    }
                    catch
                    {
                    }

                    // The metric fetch sits outside the inner try, so its failure skips only this
                    // round through the outer catch. The sample is applied on the background
                    // thread because of ConfigureAwait(false).
                    if (tick % 2 == 0)
                    {
                        JsonElement metric = await this.owner._apiClient.ShopeeGetMetricAsync(
                            this.owner.BackendUrl, this.token, this.ws, this.liveId, this.ct).ConfigureAwait(false);
                        this.owner.ApplyShopeeMetricSample(metric);
                    }
                }
                catch (OperationCanceledException) when (this.ct.IsCancellationRequested)
                {
                    // Only cancellation of this poller's own token ends the loop; any other
                    // exception is ignored and polling resumes after the next delay.
                    return;
                }
                catch
                {
                }
            }
        }

        internal Task HandleStatusPollEndAsync()
        {
            // The end reason is the fixed string "status-poll".
            return this.owner.HandleShopeeRemoteEndAsync("status-poll");
        }
    }

    private sealed class StatusRemoteEnd
    {
        public string code;
        public ShellViewModel.ShopeeLiveStatusPoller poller;

        public StatusRemoteEnd()
        {
        }

        internal Task HandleAsync()
        {
            // The end reason is "status:" followed by the server's error code, e.g.
            // "status:SHOP_NOT_FOUND".
            return this.poller.owner.HandleShopeeRemoteEndAsync("status:" + this.code);
        }
    }

    private sealed partial class BoundProductMatcher
    {
        public RemoteAvatarClipBinding binding;

        public BoundProductMatcher()
        {
        }

        /// <summary>
        /// A binding without a ProductId matches no product; otherwise the ids must be equal.
        /// </summary>
        internal bool MatchesBoundProduct(SessionProductVm p)
        {
            Guid id = p.Id;
            Guid? productId = this.binding.ProductId;
            if (!productId.HasValue)
            {
                return false;
            }

            return id == productId.GetValueOrDefault();
        }
    }
}
