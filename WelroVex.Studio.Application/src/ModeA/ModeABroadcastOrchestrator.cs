/*
 * Loads a Mode A session onto a broadcast engine. It checks readiness, gives decor layers unique
 * source ids, and adds sources from back to front: background decor, the avatar, the decor frame,
 * overlay decor and then text. EnsureOverlaysAsync then places those sources, sets their
 * visibility and reapplies the z-order. Positions and sizes are stored as fractions of the canvas
 * and multiplied by the canvas size read from GetStatusAsync. Avatar clip changes first try an
 * in-place media replacement and reload the avatar if that throws, then re-place it several times
 * as bounds settle.
 */
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Application.ModeA;

/// <summary>
/// Applies a Mode A configuration to a connected broadcast engine.
/// </summary>
public sealed class ModeABroadcastOrchestrator
{
    /// <summary>
    /// Load Mode A onto the engine. Assumes engine.IsConnected is true.
    /// </summary>
    public async Task ApplyAsync(ModeASession session, IBroadcastEngine engine, CancellationToken cancellationToken = default)
    {
        // Null checks come before any engine call, so a bad argument fails before the scene is
        // touched.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(engine);

        // A not-ready session throws with the session's own reason, or a generic message when that
        // reason is null.
        if (!session.IsReady(out var problem))
            throw new InvalidOperationException(problem ?? "Mode A not ready");

        // The summary states this as an assumption, but it is also checked here and a disconnected
        // engine throws.
        if (!engine.IsConnected)
            throw new InvalidOperationException("Broadcast not connected");

        // clips[0] is used below without a count check, so IsReady succeeding is relied on to mean
        // at least one clip exists.
        var clips = session.GetClips();

        // With one clip, the session's Loop flag passes through unchanged. With two or more, the
        // first clip is loaded with loop false.
        var multiClip = clips.Count > 1;
        // Multi-clip: the first clip does not loop so the sequence can advance.
        var loopFirst = session.Loop && !multiClip;

        // Order: decor backgrounds -> avatar -> decor frame -> remaining stickers ->
        // text -> z-order. Later scene items are in front.
        AssignDecorSourceIds(session);

        // Background decor is added before the avatar so it ends up behind it. These sources are
        // added hidden and only become visible in the final EnsureOverlaysAsync call.
        foreach (var layer in session.GetValidDecorLayers().Where(l => l.IsBackground))
            await AddDecorMediaAsync(engine, layer, cancellationToken).ConfigureAwait(false);

        // Overlays are not reasserted here because the closing EnsureOverlaysAsync does that once,
        // after every source exists.
        await LoadAvatarAsync(session, engine, clips[0], loopFirst, reassertOverlays: false,
            cancellationToken).ConfigureAwait(false);

        if (session.DecorFrameEnabled)
            await AddDecorFrameSourceAsync(session, engine, cancellationToken).ConfigureAwait(false);

        foreach (var layer in session.GetValidDecorLayers().Where(l => !l.IsBackground))
            await AddDecorMediaAsync(engine, layer, cancellationToken).ConfigureAwait(false);

        foreach (var text in EffectiveTextLayers(session))
        {
            // Font size falls back in steps: DrawFontSize if positive, else FontSize if positive,
            // else 42. For example, DrawFontSize null and FontSize 0 gives 42. Outline is only
            // enabled when it is switched on and its size is above zero.
            await engine.AddTextAsync(new AddTextRequest(
                text.SourceId,
                text.Text.Trim(),
                text.DrawFontSize is > 0 ? text.DrawFontSize.Value
                    : (text.FontSize > 0 ? text.FontSize : 42),
                text.Color,
                text.Font,
                text.Align,
                text.Outline && text.OutlineSize > 0,
                text.Opacity,
                text.OutlineColor,
                text.OutlineSize), cancellationToken).ConfigureAwait(false);
        }

        // This call places and shows decor, frame and text and applies ZOrderSourceIds. Any source
        // it does not reorder keeps the stacking that comes from the order it was added.
        await EnsureOverlaysAsync(session, engine, cancellationToken, reassertZOrder: true,
            reassertAvatar: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Non-empty TextLayers win, minus entries with blank text. Otherwise the flat DecorText fields
    /// become one layer with Id "text", or no layer if that text is blank.
    /// </summary>
    private static IEnumerable<TextLayerDocument> EffectiveTextLayers(ModeASession session)
    {
        if (session.TextLayers is { Count: > 0 })
            return session.TextLayers.Where(t => !string.IsNullOrWhiteSpace(t.Text));

        if (string.IsNullOrWhiteSpace(session.DecorText))
            return [];

        return [new TextLayerDocument
        {
            Id = "text",
            Text = session.DecorText,
            Visible = session.DecorTextVisible,
            X = session.DecorTextX,
            Y = session.DecorTextY,
            Font = session.DecorTextFont,
            Align = session.DecorTextAlign,
            Outline = session.DecorTextOutline,
            OutlineColor = session.DecorTextOutlineColor,
            OutlineSize = session.DecorTextOutlineSize,
            Opacity = session.DecorTextOpacity,
            FontSize = session.DecorTextFontSize,
            Color = session.DecorTextColor,
        }];
    }

    /// <summary>
    /// Public entry for moving to another clip. It only forwards to the hot-swap path.
    /// </summary>
    public Task AdvanceAvatarClipAsync(
        ModeASession session,
        IBroadcastEngine engine,
        string path,
        bool loop,
        CancellationToken cancellationToken = default)
        => SwapAvatarClipAsync(session, engine, path, loop, cancellationToken);

    /// <summary>
    /// Hot-swap of the current clip's video file. Tries source.replaceMedia
    /// first: same source, same scene, keeps the avatar transform and mute.
    /// If that fails, falls back to LoadAvatarAsync.
    /// </summary>
    private static async Task SwapAvatarClipAsync(
        ModeASession session,
        IBroadcastEngine engine,
        string path,
        bool loop,
        CancellationToken cancellationToken)
    {
        // Chroma, visibility and transform errors are caught inside, so the fallback below is
        // reached when ReplaceMediaAsync throws.
        try
        {
            // AutoPlay is false on the replacement, and nothing in this method starts playback
            // afterwards.
            await engine.ReplaceMediaAsync(new ReplaceMediaRequest(
                "avatar",
                path,
                loop,
                AutoPlay: false), cancellationToken).ConfigureAwait(false);

            // Re-assert the per-clip chroma and visibility.
            try { await engine.SetChromaKeyAsync(session.ChromaRequestFor("avatar", path) with { Target = "next" }, cancellationToken).ConfigureAwait(false); }
            catch { /* optional filter */ }

            // Replacing media may reset visibility, so the session's avatar visibility is set
            // again. A failure is ignored.
            try { await engine.SetVisibleAsync("avatar", session.AvatarVisible, cancellationToken).ConfigureAwait(false); }
            catch { }

            // The first placement is awaited. The nudge passes are started but not awaited, so
            // this method returns while they are still pending.
            await TrySetAvatarTransformOnceAsync(session, engine, cancellationToken).ConfigureAwait(false);
            NudgeAvatarTransformAsync(session, engine, cancellationToken);
        }
        catch
        {
            // The fallback calls AddVideoAsync for "avatar" with the new path and reapplies
            // chroma, filters, mute, placement and visibility. Errors from it reach the caller.
            await LoadAvatarAsync(session, engine, path, loop, reassertOverlays: false,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Re-applies the avatar position once a swap has settled.
    /// Every call is idempotent.
    /// </summary>
    public async Task SettleHostSwapAsync(
        ModeASession session,
        IBroadcastEngine engine,
        CancellationToken cancellationToken = default)
    {
        // Uses the same two steps as the tail of a successful swap: one awaited placement, then
        // delayed passes that are not awaited.
        await TrySetAvatarTransformOnceAsync(session, engine, cancellationToken).ConfigureAwait(false);
        NudgeAvatarTransformAsync(session, engine, cancellationToken);
    }

    /// <summary>
    /// Converts canvas fractions to pixels. On a 1920x1080 canvas, AvatarX 0.25 and AvatarW 0.5
    /// give x 480 and width 960. A width fraction of 10 is clamped to 8, giving 15360. Every error
    /// is swallowed, including cancellation.
    /// </summary>
    private static async Task TrySetAvatarTransformOnceAsync(
        ModeASession session,
        IBroadcastEngine engine,
        CancellationToken cancellationToken)
    {
        // An avatar without an explicit size stays at its native size.
        if (session.AvatarW <= 0.01 || session.AvatarH <= 0.01)
            return;

        try
        {
            var status = await engine.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            // Math.Max keeps a zero or negative reported canvas size from collapsing every
            // coordinate to zero.
            var cw = Math.Max(1, status.Width);
            var ch = Math.Max(1, status.Height);
            await engine.SetTransformAsync(session.Turned(new SetTransformRequest(
                "avatar",
                session.AvatarX * cw,
                session.AvatarY * ch,
                ClampSize(session.AvatarW) * cw,
                ClampSize(session.AvatarH) * ch,
                0), cw, ch), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// A bounds update still in flight can overwrite the first placement, so the
    /// position is set twice more shortly afterwards.
    /// It never turns a source back on.
    /// </summary>
    private static async Task NudgeAvatarTransformAsync(
        ModeASession session,
        IBroadcastEngine engine,
        CancellationToken cancellationToken)
    {
        // Uses the same 0.01 threshold as the single placement, so an avatar without an explicit
        // size is never nudged.
        if (session.AvatarW <= 0.01 || session.AvatarH <= 0.01)
            return;

        // The delays add up. The passes run about 120 ms and then a further 400 ms after the first
        // placement, plus the time each placement call takes.
        int[] passes = [120, 400];
        foreach (var delay in passes)
        {
            try
            {
                // Cancellation is observed at Task.Delay and ends all remaining passes. The
                // placement call swallows its own errors.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                await TrySetAvatarTransformOnceAsync(session, engine, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Next pass.
            }
        }
    }

    /// <summary>
    /// Ids already set on any layer are reserved case-insensitively, and layers with an id or
    /// without a path are skipped. Separate counters number background and overlay layers and step
    /// past taken ids. For example, with "decor_0" taken, two new overlays get "decor_1" and
    /// "decor_2". This mutates the layers, so it must run before decor sources are added or
    /// reasserted.
    /// </summary>
    internal static void AssignDecorSourceIds(ModeASession session)
    {
        // Reserving every existing id first keeps a generated id from matching a name set by hand.
        var used = new HashSet<string>(
            session.DecorLayers.Select(l => l.SourceId).Where(id => !string.IsNullOrWhiteSpace(id)),
            StringComparer.OrdinalIgnoreCase);

        var background = 0;
        var overlay = 0;
        foreach (var layer in session.DecorLayers)
        {
            // Layers that already have an id keep it, so repeated applies leave earlier ids
            // unchanged.
            if (string.IsNullOrWhiteSpace(layer.Path) || !string.IsNullOrWhiteSpace(layer.SourceId))
                continue;

            string id;
            do
            {
                id = layer.IsBackground ? $"decor_bg_{background++}" : $"decor_{overlay++}";
            } while (!used.Add(id));

            layer.SourceId = id;
        }
    }

    /// <summary>
    /// Decor video is added looping, muted and then played. Both kinds of media are hidden right
    /// after being added, so nothing shows before EnsureOverlaysAsync places it. Failures to add
    /// media reach the caller, while the later steps swallow theirs.
    /// </summary>
    private static async Task AddDecorMediaAsync(
        IBroadcastEngine engine, DecorLayer layer, CancellationToken cancellationToken)
    {
        if (layer.IsVideo)
        {
            await engine.AddVideoAsync(new AddVideoRequest(
                layer.SourceId,
                layer.Path,
                true,
                "normal",
                Visible: true), cancellationToken).ConfigureAwait(false);
            try { await engine.SetMutedAsync(layer.SourceId, true, cancellationToken).ConfigureAwait(false); }
            catch { /* best effort */ }
            try { await engine.SetVisibleAsync(layer.SourceId, false, cancellationToken).ConfigureAwait(false); }
            catch { /* visibility is set when overlays are placed */ }
            try { await engine.PlayAsync(layer.SourceId, cancellationToken).ConfigureAwait(false); }
            catch { /* best effort */ }
        }
        else
        {
            await engine.AddImageAsync(new AddImageRequest(
                layer.SourceId,
                layer.Path,
                Visible: true), cancellationToken).ConfigureAwait(false);
            try { await engine.SetVisibleAsync(layer.SourceId, false, cancellationToken).ConfigureAwait(false); }
            catch { /* visibility is set when overlays are placed */ }
        }

        // The pattern skips a null look as well as a neutral one, so filters are only sent when
        // they change something.
        var look = layer.Look;
        if (look is { IsNeutral: false })
        {
            try { await engine.SetVideoFiltersAsync(new VideoFiltersRequest(layer.SourceId, look), cancellationToken).ConfigureAwait(false); }
            catch { /* optional filters */ }
        }
    }

    /// <summary>
    /// Failure to add the avatar video reaches the caller. Chroma, filters, mute and placement each
    /// swallow their own errors. A failure in PlayAsync also reaches the caller, after the finally
    /// block has set visibility.
    /// </summary>
    private static async Task LoadAvatarAsync(
        ModeASession session,
        IBroadcastEngine engine,
        string path,
        bool loop,
        bool reassertOverlays,
        CancellationToken cancellationToken)
    {
        // The same "avatar" id is used by every avatar call in this class.
        await engine.AddVideoAsync(new AddVideoRequest(
            "avatar",
            path,
            loop,
            "chroma_avatar",
            Visible: true), cancellationToken).ConfigureAwait(false);

        // The finally block sets visibility again even when PlayAsync throws.
        try
        {
            try { await engine.SetChromaKeyAsync(session.ChromaRequestFor("avatar", path), cancellationToken).ConfigureAwait(false); }
            catch { /* optional filter */ }

            try { await engine.SetVideoFiltersAsync(new VideoFiltersRequest("avatar", session.VideoFilters), cancellationToken).ConfigureAwait(false); }
            catch { /* optional filters */ }

            // The avatar is muted unless KeepVideoAudio is set.
            try { await engine.SetMutedAsync("avatar", !session.KeepVideoAudio, cancellationToken).ConfigureAwait(false); }
            catch { /* best effort */ }

            // Sizes at or below 0.01 of the canvas count as unset. In that case the engine's own
            // layout is used instead of explicit bounds.
            try
            {
                // Position the avatar only when it was explicitly placed. Otherwise let
                // the engine lay it out in avatar mode.
                if (session.AvatarW > 0.01 && session.AvatarH > 0.01)
                {
                    var status = await engine.GetStatusAsync(cancellationToken).ConfigureAwait(false);
                    var cw = Math.Max(1, status.Width);
                    var ch = Math.Max(1, status.Height);
                    await EnsureTransformAsync(engine, "avatar",
                        session.AvatarX * cw,
                        session.AvatarY * ch,
                        ClampSize(session.AvatarW) * cw,
                        ClampSize(session.AvatarH) * ch,
                        cancellationToken, session.Turns.GetValueOrDefault("avatar")).ConfigureAwait(false);
                }
                else
                {
                    // Asks the engine to lay out the "avatar" source with the layout mode
                    // "avatar".
                    await engine.LayoutSourceAsync(new LayoutSourceRequest("avatar", "avatar"), cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* best effort */ }

            try { await engine.SetVisibleAsync("avatar", session.AvatarVisible, cancellationToken).ConfigureAwait(false); }
            catch { }

            await engine.PlayAsync("avatar", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try { await engine.SetVisibleAsync("avatar", session.AvatarVisible, cancellationToken).ConfigureAwait(false); }
            catch { }
        }

        // Both callers in this class pass false. The block only runs for a caller that wants
        // overlays re-pinned right after a reload.
        if (reassertOverlays)
        {
            try
            {
                await EnsureOverlaysAsync(session, engine, cancellationToken,
                    reassertZOrder: true, reassertAvatar: true).ConfigureAwait(false);
            }
            catch { /* overlays may not exist on first run */ }
        }
    }

    /// <summary>
    /// Re-pins decor, text, and the avatar without replacing its media.
    /// Each step is best-effort; use after OBS transient errors.
    /// </summary>
    public static async Task EnsureOverlaysAsync(
        ModeASession session,
        IBroadcastEngine engine,
        CancellationToken cancellationToken = default,
        bool reassertZOrder = true,
        bool reassertAvatar = true)
    {
        // A failure here reaches the caller, unlike the later steps, which catch their own errors.
        var status = await engine.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        var cw = Math.Max(1, status.Width);
        var ch = Math.Max(1, status.Height);

        // When reassertAvatar is true but the avatar has no explicit size, neither branch runs and
        // the avatar is left untouched.
        if (reassertAvatar && session.AvatarW > 0.01 && session.AvatarH > 0.01)
        {
            try
            {
                await EnsureTransformAsync(engine, "avatar",
                    session.AvatarX * cw,
                    session.AvatarY * ch,
                    ClampSize(session.AvatarW) * cw,
                    ClampSize(session.AvatarH) * ch,
                    cancellationToken, session.Turns.GetValueOrDefault("avatar")).ConfigureAwait(false);
                await engine.SetVisibleAsync("avatar", session.AvatarVisible, cancellationToken).ConfigureAwait(false);
            }
            catch { }
        }
        else if (!reassertAvatar && session.AvatarVisible && session.GetClips().Count > 0)
        {
            try { await engine.SetVisibleAsync("avatar", true, cancellationToken).ConfigureAwait(false); }
            catch { }
        }

        // Decor layers are handled at the same time, and this step waits for all of them.
        // Backgrounds get the engine's cover layout, which may retry for several seconds. Overlays
        // get explicit bounds.
        await Task.WhenAll(session.GetValidDecorLayers()
            .Where(l => !string.IsNullOrWhiteSpace(l.SourceId))
            .Select(async layer =>
            {
                try
                {
                    if (layer.IsBackground)
                    {
                        await EnsureLayoutAsync(engine, layer.SourceId, "cover", cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await EnsureTransformAsync(engine, layer.SourceId,
                            layer.X * cw, layer.Y * ch, ClampSize(layer.W) * cw, ClampSize(layer.H) * ch,
                            cancellationToken, session.Turns.GetValueOrDefault(layer.SourceId)).ConfigureAwait(false);
                    }

                    await engine.SetVisibleAsync(
                        layer.SourceId,
                        session.ShowsSource(layer.SourceId, layer.Visible),
                        cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // If placement fails, visibility is still applied, so a layer is not left
                    // hidden just because its bounds could not be set.
                    try
                    {
                        await engine.SetVisibleAsync(
                            layer.SourceId,
                            session.ShowsSource(layer.SourceId, layer.Visible),
                            cancellationToken).ConfigureAwait(false);
                    }
                    catch { /* ignore */ }
                }
            })).ConfigureAwait(false);

        // The frame is placed in the same way as overlay decor, using its own fractions and the
        // "decor_frame" turn.
        if (session.DecorFrameEnabled)
        {
            try
            {
                await EnsureTransformAsync(engine, "decor_frame",
                    session.DecorFrameX * cw,
                    session.DecorFrameY * ch,
                    ClampSize(session.DecorFrameW) * cw,
                    ClampSize(session.DecorFrameH) * ch,
                    cancellationToken, session.Turns.GetValueOrDefault("decor_frame")).ConfigureAwait(false);
                await engine.SetVisibleAsync("decor_frame", session.DecorFrameVisible, cancellationToken).ConfigureAwait(false);
            }
            catch { }
        }

        // Text gets a transform with zero width and height, so only its position is set.
        foreach (var text in EffectiveTextLayers(session))
        {
            try
            {
                // Drag-committed position from the timeline wins over the persisted centre.
                await engine.SetTransformAsync(session.Turned(new SetTransformRequest(
                        text.SourceId,
                        (text.DrawX ?? text.X) * cw,
                        (text.DrawY ?? text.Y) * ch,
                        0d, 0d, 0d), cw, ch),
                    cancellationToken).ConfigureAwait(false);

                await engine.SetVisibleAsync(
                    text.SourceId,
                    session.ShowsSource(text.SourceId, text.Visible),
                    cancellationToken).ConfigureAwait(false);
            }
            catch { /* ignore */ }
        }

        // The list is walked in reverse and each id is moved to the top. For [a, b, c], c goes up
        // first and a last, so a ends in front. The loop is inside one try, so the first failure
        // skips the remaining ids.
        if (reassertZOrder && session.ZOrderSourceIds is { Count: > 0 })
        {
            try
            {
                foreach (var id in session.ZOrderSourceIds.AsEnumerable().Reverse())
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    await engine.SetOrderAsync(new SetOrderRequest(id, "top"), cancellationToken).ConfigureAwait(false);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Sets the source bounds, applying the layer turn when one is given.
    /// Transient "no size" errors are ignored; other failures propagate.
    /// </summary>
    public static async Task EnsureTransformAsync(
        IBroadcastEngine engine,
        string id,
        double x,
        double y,
        double w,
        double h,
        CancellationToken cancellationToken = default,
        LayerTurn? turn = null)
    {
        // Cancellation is checked before any engine call, including the status read needed for a
        // turn.
        cancellationToken.ThrowIfCancellationRequested();

        // Coordinates are expected in pixels. Callers multiply canvas fractions by the canvas size
        // first.
        var request = new SetTransformRequest(id, x, y, w, h, 0);
        // A turn adjusts the request against the current canvas size, which is read again here.
        if (turn != null)
        {
            var status = await engine.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            request = turn.ApplyTo(request, Math.Max(1, status.Width), Math.Max(1, status.Height));
        }

        try
        {
            await engine.SetTransformAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransientLayoutError(ex))
        {
            // Source has no size yet; ignored.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is wrapped with the source id. Cancellation passes through
            // unwrapped because of the filter above.
            throw new InvalidOperationException($"source.setTransform failed for '{id}': {ex.Message}", ex);
        }
    }

    /// <summary>Apply native layout (cover/contain/fill) after source bounds exist.</summary>
    public static async Task EnsureLayoutAsync(
        IBroadcastEngine engine,
        string id,
        string mode,
        CancellationToken cancellationToken = default)
    {
        // Transient "no size" errors are retried up to 20 attempts, with 200 ms between them,
        // about 3.8 s of waiting at most. The last attempt skips the retry filter and falls to the
        // general catch, so the loop always ends with a return or the throw below.
        const int attemptsTotal = LayoutRetryCount;
        Exception? last = null;
        var attempts = 0;

        for (var attempt = 0; attempt < attemptsTotal; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The attempt count is kept outside the loop only to report it in the exception
            // message.
            attempts = attempt + 1;

            try
            {
                await engine.LayoutSourceAsync(
                    new LayoutSourceRequest(id, mode),
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (IsTransientLayoutError(ex) && attempt < attemptsTotal - 1)
            {
                last = ex;
                await Task.Delay(LayoutRetryDelayMs, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Non-transient or final layout error — give up.
                last = ex;
                break;
            }
        }

        throw new InvalidOperationException(
            $"source.layout failed for '{id}' mode={mode} after {attempts} attempt(s): {last?.Message}",
            last);
    }

    /// <summary>
    /// These retry settings apply only to EnsureLayoutAsync. EnsureTransformAsync does not retry.
    /// </summary>
    private const int LayoutRetryCount = 20;
    private const int LayoutRetryDelayMs = 200;

    // Sizes are clamped between 1% and 8x of the canvas.
    private static double ClampSize(double v) => Math.Clamp(v, 0.01, 8.0);

    /// <summary>
    /// An image is used only when its path is set and exists on disk. It is added hidden and later
    /// shown and placed by EnsureOverlaysAsync.
    /// </summary>
    public static async Task AddDecorFrameSourceAsync(
        ModeASession session,
        IBroadcastEngine engine,
        CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(session.DecorFrameImagePath) && File.Exists(session.DecorFrameImagePath))
        {
            await engine.AddImageAsync(new AddImageRequest(
                "decor_frame",
                session.DecorFrameImagePath,
                Visible: false), cancellationToken).ConfigureAwait(false);
            return;
        }

        // Fallback: solid color rectangle on canvas.
        var status = await engine.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // The rectangle's pixel size is the clamped fraction times the canvas, with a minimum of
        // 8. On a 640-wide canvas, a width of 0.001 is clamped to 0.01, giving 6.4, which
        // truncates to 6 and is raised to 8.
        var cw = Math.Max(8, (int)(status.Width * ClampSize(session.DecorFrameW)));
        var ch = Math.Max(8, (int)(status.Height * ClampSize(session.DecorFrameH)));

        await engine.AddColorAsync(new AddColorRequest(
            "decor_frame",
            session.DecorFrameColor,
            cw,
            ch), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Errors are classified by case-insensitive substring matches on the exception message, so a
    /// change in the engine's wording changes which errors are retried or ignored.
    /// </summary>
    private static bool IsTransientLayoutError(Exception ex)
    {
        var msg = ex.Message ?? "";
        return msg.Contains("no size yet", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("has no size", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Classifies by message text in the same way as the transient check, matching "not found"
    /// case-insensitively.
    /// </summary>
    public static bool IsMissingSourceError(Exception ex)
    {
        var msg = ex.Message ?? "";
        return msg.Contains("not found", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("source not found", StringComparison.OrdinalIgnoreCase);
    }
}
