/*
 * Moves a studio scene between the shell's live state and a cloud session document, in both
 * directions. ApplyRemoteSessionToShell writes a downloaded document into the bound properties and
 * the _sceneLayout mirror, then saves that mirror locally. BuildRemoteSessionDocument builds the
 * outgoing snapshot from the same properties and layer collections. Layer keys shaped as
 * "decor:<id>" are translated on the way: incoming keys are resolved against DecorLibrary by
 * RemapCloudLayerKeysToLocal, and outgoing keys come from MapLayerKeyForCloud.
 * RemapPendingDecorKeys reruns the incoming translation over keys already stored, so keys left
 * unmatched earlier can resolve against the current DecorLibrary.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MessageBox = System.Windows.MessageBox;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Infrastructure;
using WelroVex.Studio.Infrastructure.Broadcast;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Applies the cloud document in a fixed order: sync revision and host settings, bound avatar,
    /// avatar frame with a local fallback, decorative text and frame, decor layer placement, then
    /// the _sceneLayout mirror and an immediate local save. The mirror is filled from the same
    /// values as the bound properties, so a later BuildRemoteSessionDocument produces the same
    /// layout.
    /// </summary>
    private void ApplyRemoteSessionToShell(RemoteStudioSessionDocument cloud)
    {
        // Track the cloud's sync revision so subsequent autosyncs use the
        // optimistic-concurrency token.
        _sessionCloudRevision = cloud.Revision;
        _sessionCloudUpdatedUtc = cloud.UpdatedUtc;
        // Host config lives per-session.
        ApplySessionHostFromDocument(cloud);
        // A blank or whitespace id becomes null and any other id is trimmed, so the branch below
        // either refreshes the catalog avatar or clears it.
        BoundCatalogAvatarId = string.IsNullOrWhiteSpace(cloud.AvatarId)
            ? null
            : cloud.AvatarId.Trim();
        if (!string.IsNullOrWhiteSpace(BoundCatalogAvatarId))
        {
            // The returned task is discarded, so this method goes on applying the layout without
            // waiting for the catalog lookup.
            _ = RefreshStudioBoundAvatarFromCatalogIdAsync(BoundCatalogAvatarId);
        }
        else
        {
            ClearStudioBoundAvatarInfo();
        }

        // Avatar transform (normalized).
        AvatarNormX = cloud.AvatarNormX;
        AvatarNormY = cloud.AvatarNormY;
        AvatarNormW = cloud.AvatarNormW;
        AvatarNormH = cloud.AvatarNormH;
        // The avatar layer is always made visible here, whatever the cloud's AvatarVisible says,
        // and the mirror below sets AvatarVisible to true as well.
        AvatarLayerVisible = true;
        // A width or height of 0.01 or less counts as an empty cloud frame. Example: cloud W=0.0
        // and a local layout with W=0.4, H=0.3 means the local X/Y/W/H are used instead; if the
        // local frame is empty too, the cloud values remain.
        if (cloud.AvatarNormW <= 0.01 || cloud.AvatarNormH <= 0.01)
        {
            // Preserve the device's local tweaks if the cloud frame is empty.
            try
            {
                var loc = _sceneLayoutStore.Load();
                if (loc.AvatarNormW > 0.01 && loc.AvatarNormH > 0.01)
                {
                    AvatarNormX = loc.AvatarNormX;
                    AvatarNormY = loc.AvatarNormY;
                    AvatarNormW = loc.AvatarNormW;
                    AvatarNormH = loc.AvatarNormH;
                    if (!string.IsNullOrWhiteSpace(loc.AvatarFitMode))
                        _sceneLayout.AvatarFitMode = loc.AvatarFitMode;
                    // Fit scale is only taken inside 10..100; a stored 5 or 150 leaves the current
                    // value unchanged.
                    if (loc.AvatarFitScalePercent is >= 10 and <= 100)
                        _sceneLayout.AvatarFitScalePercent = loc.AvatarFitScalePercent;
                }
            }
            catch { /* best-effort */ }
        }

        // These cloud fit settings run after the fallback, so a non-empty cloud fit mode or an
        // in-range scale overrides what was just taken from the local layout.
        if (!string.IsNullOrWhiteSpace(cloud.AvatarFitMode))
            _sceneLayout.AvatarFitMode = cloud.AvatarFitMode;
        if (cloud.AvatarFitScalePercent is >= 10 and <= 100)
            _sceneLayout.AvatarFitScalePercent = cloud.AvatarFitScalePercent;

        // Decorative text.
        DecorText = cloud.DecorText ?? "";
        DecorTextNormX = cloud.DecorTextX;
        DecorTextNormY = cloud.DecorTextY;
        DecorTextNormW = cloud.DecorTextW;
        DecorTextNormH = cloud.DecorTextH;
        ShowDecorText = cloud.DecorTextVisible;
        DecorTextFont = cloud.DecorTextFont;
        DecorTextAlign = cloud.DecorTextAlign;
        DecorTextOutline = cloud.DecorTextOutline;
        // An empty cloud outline color falls back to opaque black in ARGB hex; the mirror below
        // stores the raw cloud value instead.
        DecorTextOutlineColor = string.IsNullOrWhiteSpace(cloud.DecorTextOutlineColor)
            ? "#FF000000"
            : cloud.DecorTextOutlineColor;
        DecorTextOutlineSize = cloud.DecorTextOutlineSize;
        DecorTextOpacity = cloud.DecorTextOpacity;
        DecorTextFontSize = cloud.DecorTextFontSize;
        DecorTextColor = cloud.DecorTextColor;
        ApplyTextLayersFromDocument(cloud.TextLayers);

        DecorFrameNormX = cloud.DecorFrameX;
        DecorFrameNormY = cloud.DecorFrameY;
        DecorFrameNormW = cloud.DecorFrameW;
        DecorFrameNormH = cloud.DecorFrameH;
        ApplyDecorFrameStyle(
            cloud.DecorFrameColor,
            cloud.DecorFrameBorderColor,
            cloud.DecorFrameBorderSize,
            cloud.DecorFrameCornerRadius,
            cloud.DecorFrameOpacity,
            cloud.DecorFrameFillTransparent,
            cloud.DecorFrameBorderGradient,
            cloud.DecorFrameBorderColor2,
            cloud.DecorFrameLockRatio);
        // The frame is shown only when the cloud marks it both visible and enabled; enabled alone
        // leaves it hidden.
        ShowDecorFrame = cloud.DecorFrameVisible && cloud.DecorFrameEnabled;
        DecorFrameEnabled = cloud.DecorFrameEnabled;

        // Decor layers (assets): match local library by cloud asset id.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in cloud.DecorLayers)
        {
            // A layer with neither an asset id nor a local id cannot be matched and is skipped.
            if (string.IsNullOrWhiteSpace(layer.AssetId) && string.IsNullOrWhiteSpace(layer.LocalId))
                continue;

            MediaCardVm? match = null;
            // Matching prefers the exact local card id and only falls back to the cloud asset id
            // when no card has that id.
            if (!string.IsNullOrWhiteSpace(layer.LocalId))
            {
                match = DecorLibrary.FirstOrDefault(c =>
                    string.Equals(c.Id, layer.LocalId, StringComparison.OrdinalIgnoreCase));
            }
            if (match is null && !string.IsNullOrWhiteSpace(layer.AssetId))
            {
                match = DecorLibrary.FirstOrDefault(c =>
                    !claimed.Contains(c.Id)
                    && string.Equals(c.Item.CloudAssetId, layer.AssetId, StringComparison.OrdinalIgnoreCase));
            }
            // Cloud layers with no local card are dropped; no card is created for them.
            if (match is null) continue;

            claimed.Add(match.Id);
            match.Visible = layer.Visible;
            match.IsBackground = layer.IsBackground;
            match.Item.NormX = layer.NormX;
            match.Item.NormY = layer.NormY;
            match.Item.NormW = layer.NormW;
            match.Item.NormH = layer.NormH;
            match.Item.Opacity = layer.Opacity;
            match.Item.Visible = layer.Visible;
            match.Item.IsBackground = layer.IsBackground;
            if (!string.IsNullOrWhiteSpace(layer.FitMode))
                match.Item.FitMode = layer.FitMode;
            if (layer.FitScalePercent is >= 10 and <= 100)
                match.Item.FitScalePercent = layer.FitScalePercent;
            // Runs after every placement field has been written, so it sees the final values for
            // this card.
            SanitizeFullBleedDecor(match);
        }

        // Sync mirror document so PersistSceneLayoutDebounced writes the
        // freshly-bound state into LocalAppData AND so subsequent
        // BuildRemoteSessionDocument snapshots round-trip the same layout.
        _sceneLayout.AvatarNormX = AvatarNormX;
        _sceneLayout.AvatarNormY = AvatarNormY;
        _sceneLayout.AvatarNormW = AvatarNormW;
        _sceneLayout.AvatarNormH = AvatarNormH;
        _sceneLayout.AvatarVisible = true;
        _sceneLayout.DecorText = cloud.DecorText ?? "";
        _sceneLayout.DecorTextX = cloud.DecorTextX;
        _sceneLayout.DecorTextY = cloud.DecorTextY;
        _sceneLayout.DecorTextW = cloud.DecorTextW;
        _sceneLayout.DecorTextH = cloud.DecorTextH;
        _sceneLayout.DecorTextVisible = cloud.DecorTextVisible;
        _sceneLayout.DecorTextFont = cloud.DecorTextFont;
        _sceneLayout.DecorTextAlign = cloud.DecorTextAlign;
        _sceneLayout.DecorTextOutline = cloud.DecorTextOutline;
        _sceneLayout.DecorTextOutlineColor = cloud.DecorTextOutlineColor;
        _sceneLayout.DecorTextOutlineSize = cloud.DecorTextOutlineSize;
        _sceneLayout.DecorTextOpacity = cloud.DecorTextOpacity;
        _sceneLayout.DecorTextFontSize = cloud.DecorTextFontSize;
        _sceneLayout.DecorTextColor = cloud.DecorTextColor;
        // Each list entry goes through Clone, and a null cloud list becomes an empty list, so the
        // mirror never holds null collections here.
        _sceneLayout.TextLayers = (cloud.TextLayers ?? new List<TextLayerDocument>())
            .Select(t => t.Clone()).ToList();
        _sceneLayout.LayerGroups = (cloud.LayerGroups ?? new List<LayerGroupDocument>())
            .Select(g => g.Clone()).ToList();
        _sceneLayout.LayerRules = (cloud.LayerRules ?? new List<LayerRuleDocument>())
            .Select(r =>
            {
                var c = r.Clone();
                // Each rule key is remapped on its own; a blank key yields an empty list, so the
                // original key is kept.
                c.Key = RemapCloudLayerKeysToLocal([r.Key]).FirstOrDefault() ?? r.Key;
                return c;
            }).ToList();
        _sceneLayout.LayerAnimations = (cloud.LayerAnimations ?? new List<LayerAnimationDocument>())
            .Select(a =>
            {
                var c = a.Clone();
                c.Key = RemapCloudLayerKeysToLocal([a.Key]).FirstOrDefault() ?? a.Key;
                // Normalize is called after the key remap, on the copy that is stored in the
                // mirror.
                c.Normalize();
                return c;
            }).ToList();
        LoadProductChroma(cloud.ChromaByProduct);
        _sceneLayout.DecorFrameX = cloud.DecorFrameX;
        _sceneLayout.DecorFrameY = cloud.DecorFrameY;
        _sceneLayout.DecorFrameW = cloud.DecorFrameW;
        _sceneLayout.DecorFrameH = cloud.DecorFrameH;
        _sceneLayout.DecorFrameVisible = cloud.DecorFrameVisible;
        _sceneLayout.DecorFrameColor = cloud.DecorFrameColor;
        _sceneLayout.DecorFrameBorderColor = cloud.DecorFrameBorderColor;
        _sceneLayout.DecorFrameBorderSize = cloud.DecorFrameBorderSize;
        _sceneLayout.DecorFrameCornerRadius = cloud.DecorFrameCornerRadius;
        _sceneLayout.DecorFrameFillTransparent = cloud.DecorFrameFillTransparent;
        _sceneLayout.DecorFrameBorderGradient = cloud.DecorFrameBorderGradient;
        _sceneLayout.DecorFrameBorderColor2 = cloud.DecorFrameBorderColor2;
        _sceneLayout.DecorFrameLockRatio = cloud.DecorFrameLockRatio;
        _sceneLayout.DecorFrameOpacity = cloud.DecorFrameOpacity;
        // Z-order and lock lists are translated from cloud asset ids to local card ids so they
        // line up with SceneLayers keys.
        _sceneLayout.ZOrderKeys = RemapCloudLayerKeysToLocal(cloud.ZOrderKeys);
        _sceneLayout.LockedKeys = RemapCloudLayerKeysToLocal(cloud.LockedKeys);
        _sceneLayout.LayerRotations = RemapCloudRotationsToLocal(cloud.LayerRotations);
        // ToList makes a separate list, so later edits to the mirror's channels do not write
        // through to the cloud document's list.
        _sceneLayout.AudioChannels = cloud.AudioChannels?.ToList() ?? new List<AudioChannelPref>();
        LoadAudioPrefsFromLayout(_sceneLayout.AudioChannels);
        // Persist locally right away so a window-close before the autosave
        // timer fires doesn't leave the local file with stale defaults.
        try { _sceneLayoutStore.Save(_sceneLayout); } catch { }
    }

    /// <summary>
    /// Re-resolves stored decor keys against the current DecorLibrary. Rules are taken from the
    /// LayerRules collection, while animations, z-order, locks and rotations come from
    /// _sceneLayout.
    /// </summary>
    private void RemapPendingDecorKeys()
    {
        // Wraps the list-based remap for a single key and keeps the original key when the remap
        // returns nothing.
        string Map(string key) => RemapCloudLayerKeysToLocal([key]).FirstOrDefault() ?? key;
        foreach (var rule in LayerRules)
            rule.Key = Map(rule.Key);
        foreach (var anim in _sceneLayout.LayerAnimations ?? new List<LayerAnimationDocument>())
            anim.Key = Map(anim.Key);
        _sceneLayout.ZOrderKeys = RemapCloudLayerKeysToLocal(_sceneLayout.ZOrderKeys);
        _sceneLayout.LockedKeys = RemapCloudLayerKeysToLocal(_sceneLayout.LockedKeys);
        _sceneLayout.LayerRotations = RemapCloudRotationsToLocal(_sceneLayout.LayerRotations);
    }

    /// <summary>
    /// Builds a case-insensitive map of local key to normalized angle. Entries that normalize to a
    /// magnitude under 0.01 degrees are dropped, and when two cloud keys resolve to the same local
    /// key, the one processed later wins.
    /// </summary>
    private Dictionary<string, double> RemapCloudRotationsToLocal(
        Dictionary<string, double>? rotations)
    {
        var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, deg) in rotations ?? new Dictionary<string, double>())
        {
            var localKey = RemapCloudLayerKeysToLocal([key]).FirstOrDefault() ?? key;
            var n = LayerTurn.Normalize(deg);
            if (Math.Abs(n) >= 0.01)
                dict[localKey] = n;
        }

        return dict;
    }

    /// <summary>
    /// Trims each key and drops blank ones. For a "decor:" key (prefix matched case-insensitively)
    /// it looks first for a card whose CloudAssetId equals the suffix, then for a card whose own Id
    /// does. Example: "DECOR:A1" with card x9 holding CloudAssetId "a1" becomes "decor:x9".
    /// Unmatched and non-decor keys are kept trimmed, and duplicates are not removed.
    /// </summary>
    private List<string> RemapCloudLayerKeysToLocal(IEnumerable<string>? keys)
    {
        var list = new List<string>();
        if (keys is null) return list;
        foreach (var raw in keys)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var key = raw.Trim();
            if (key.StartsWith("decor:", StringComparison.OrdinalIgnoreCase))
            {
                var id = key["decor:".Length..];
                var match = DecorLibrary.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(c.Item.CloudAssetId)
                    && string.Equals(c.Item.CloudAssetId, id, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                {
                    // The rebuilt key always uses the lowercase "decor:" prefix followed by the
                    // local card id.
                    list.Add("decor:" + match.Id);
                    continue;
                }

                var local = DecorLibrary.FirstOrDefault(c =>
                    string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (local is not null)
                {
                    list.Add("decor:" + local.Id);
                    continue;
                }
            }

            list.Add(key);
        }

        return list;
    }

    /// <summary>
    /// Snapshots the current shell into a new cloud document; only the audio snapshot has a side
    /// effect, because it writes into _sceneLayout first.
    /// </summary>
    private RemoteStudioSessionDocument BuildRemoteSessionDocument()
    {
        // The playing avatar card is preferred; otherwise the first card with a cloud asset id is
        // taken.
        var avatarCard = AvatarLibrary.FirstOrDefault(c => c.IsPlaying)
                         ?? AvatarLibrary.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Item.CloudAssetId));

        var avatarId = avatarCard?.Item.CloudAssetId;
        // If the chosen card has no cloud asset id, for example a playing local-only card, the
        // first non-empty id anywhere in AvatarLibrary is used; otherwise the asset id is null.
        if (string.IsNullOrWhiteSpace(avatarId))
            avatarId = AvatarLibrary.Select(c => c.Item.CloudAssetId)
                .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));

        // Library-only cards are left out of the playlist and the decor layers, and playlist ids
        // are de-duplicated case-insensitively. Fit scales outside 10..100 are sent as 100, and an
        // empty fit mode is sent as "free". The frame opacity is sent as a fraction (75 percent
        // becomes 0.75). Rotations are grouped by cloud key, and each group takes the angle of its
        // first layer.
        var doc = new RemoteStudioSessionDocument
        {
            Id = ActiveCloudSessionId,
            WorkspaceId = _remoteLibrary.WorkspaceId,
            AvatarId = string.IsNullOrWhiteSpace(BoundCatalogAvatarId)
                ? null
                : BoundCatalogAvatarId,
            AvatarAssetId = string.IsNullOrWhiteSpace(avatarId) ? null : avatarId,
            AvatarPlaylistAssetIds = AvatarLibrary
                .Where(c => !c.Item.IsLibraryOnly)
                .Select(c => c.Item.CloudAssetId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            AvatarNormX = AvatarNormX,
            AvatarNormY = AvatarNormY,
            AvatarNormW = AvatarNormW,
            AvatarNormH = AvatarNormH,
            AvatarVisible = AvatarLayerVisible,
            AvatarFitMode = _sceneLayout.AvatarFitMode ?? "free",
            AvatarFitScalePercent = _sceneLayout.AvatarFitScalePercent is >= 10 and <= 100
                ? _sceneLayout.AvatarFitScalePercent
                : 100,
            DecorLayers = DecorLibrary
                .Where(c => !c.Item.IsLibraryOnly)
                .Select(c => new RemoteStudioDecorLayer
                {
                    AssetId = c.Item.CloudAssetId ?? "",
                    LocalId = c.Item.Id,
                    DisplayName = c.DisplayName,
                    Kind = c.IsVideo ? "decor_video" : "decor_image",
                    Visible = c.Visible,
                    IsBackground = c.IsBackground,
                    NormX = c.Item.NormX,
                    NormY = c.Item.NormY,
                    NormW = c.Item.NormW,
                    NormH = c.Item.NormH,
                    Opacity = c.Item.Opacity,
                    FitMode = string.IsNullOrWhiteSpace(c.Item.FitMode) ? "free" : c.Item.FitMode,
                    FitScalePercent = c.Item.FitScalePercent is >= 10 and <= 100
                        ? c.Item.FitScalePercent
                        : 100
                })
                .ToList(),
            DecorText = DecorText ?? "",
            DecorTextX = DecorTextNormX,
            DecorTextY = DecorTextNormY,
            DecorTextW = DecorTextNormW,
            DecorTextH = DecorTextNormH,
            DecorTextVisible = ShowDecorText,
            DecorTextFont = DecorTextFont,
            DecorTextAlign = DecorTextAlign,
            DecorTextOutline = DecorTextOutline,
            DecorTextOutlineColor = DecorTextOutlineColor,
            DecorTextOutlineSize = DecorTextOutlineSize,
            DecorTextOpacity = DecorTextOpacity,
            DecorTextFontSize = DecorTextFontSize,
            DecorTextColor = DecorTextColor,
            TextLayers = SnapshotTextLayers(),
            DecorFrameX = DecorFrameNormX,
            DecorFrameY = DecorFrameNormY,
            DecorFrameW = DecorFrameNormW,
            DecorFrameH = DecorFrameNormH,
            DecorFrameVisible = ShowDecorFrame,
            DecorFrameEnabled = DecorFrameEnabled,
            DecorFrameColor = DecorFrameColor,
            DecorFrameBorderColor = DecorFrameBorderColor,
            DecorFrameBorderSize = DecorFrameBorderSize,
            DecorFrameCornerRadius = DecorFrameCornerRadius,
            DecorFrameFillTransparent = DecorFrameFillTransparent,
            DecorFrameBorderGradient = DecorFrameBorderGradient,
            DecorFrameBorderColor2 = DecorFrameBorderColor2,
            DecorFrameLockRatio = DecorFrameLockRatio,
            DecorFrameOpacity = DecorFrameOpacityPercent / 100d,
            ZOrderKeys = SceneLayers.Select(MapLayerKeyForCloud).ToList(),
            LockedKeys = SceneLayers.Where(l => l.Locked).Select(MapLayerKeyForCloud).ToList(),
            LayerRotations = SceneLayers
                .Where(l => LayerRotations.TryGetValue(l.Key, out var deg) && Math.Abs(deg) >= 0.01)
                .GroupBy(MapLayerKeyForCloud, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => LayerRotations[g.First().Key]),
            LayerGroups = (_sceneLayout.LayerGroups ?? new List<LayerGroupDocument>())
                .Select(g => g.Clone()).ToList(),
            LayerRules = (_sceneLayout.LayerRules ?? new List<LayerRuleDocument>())
                .Select(r => r.Clone()).ToList(),
            LayerAnimations = (_sceneLayout.LayerAnimations ?? new List<LayerAnimationDocument>())
                .Select(a =>
                {
                    // Each animation is cloned and normalized. Its key is changed to the cloud
                    // form only when a scene layer with that key exists; otherwise the stored key
                    // goes out unchanged.
                    var c = a.Clone();
                    c.Normalize();
                    var layer = SceneLayers.FirstOrDefault(l =>
                        string.Equals(l.Key, a.Key, StringComparison.OrdinalIgnoreCase));
                    if (layer is not null) c.Key = MapLayerKeyForCloud(layer);
                    return c;
                }).ToList(),
            AudioChannels = SnapshotAudioPrefsForCloud(),
            ChromaByProduct = SnapshotProductChroma(),
            HostMode = _sessionHostMode,
            BroadcastMode = BroadcastMode,
            CameraDeviceId = _cameraDeviceId,
            ReplyMode = _sessionReplyMode,
            ExtraProductIds = _sessionExtraProductIds.ToList(),
            HostVoice = _sessionHostVoice,
            HostStats = SnapshotHostStats(),
        };

        return doc;
    }

    /// <summary>
    /// Writes the current audio preferences into _sceneLayout before copying them, so the cloud
    /// snapshot and the local mirror hold the same channels.
    /// </summary>
    private List<AudioChannelPref> SnapshotAudioPrefsForCloud()
    {
        SnapshotAudioPrefsToLayout();
        return _sceneLayout.AudioChannels?.ToList() ?? new List<AudioChannelPref>();
    }

    /// <summary>
    /// Layers that carry media with an id are sent as "decor:" plus that media id; all other layers
    /// keep their own key. Incoming keys are mapped back to local card ids by
    /// RemapCloudLayerKeysToLocal.
    /// </summary>
    private static string MapLayerKeyForCloud(SceneLayerVm layer)
    {
        if (layer.Media is not null && !string.IsNullOrWhiteSpace(layer.Media.Id))
            return "decor:" + layer.Media.Id;
        return layer.Key;
    }

    /// <summary>
    /// Gives the same 32-character lowercase hex id for the same asset id, ignoring case and
    /// surrounding whitespace, because it takes the first 32 hex digits of the SHA-256 of the
    /// trimmed, lowercased text. "ABC " and "abc" give equal results. A blank asset id instead gets
    /// a random GUID in "N" form, which is also 32 hex digits, but differs on every call.
    /// </summary>
    private static string StableMediaId(string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId))
            return Guid.NewGuid().ToString("N");
        var bytes = Encoding.UTF8.GetBytes(assetId.Trim().ToLowerInvariant());
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..32].ToLowerInvariant();
    }
}
