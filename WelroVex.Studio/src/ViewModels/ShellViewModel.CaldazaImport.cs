/*
 * Imports a packaged bundle, a zip archive plus its parsed manifest, into the current workspace in
 * dependency order: products first, then avatars whose clips can be tagged with those products,
 * then live scripts that reference both, and finally an optional live session. Each step returns a
 * map from manifest keys to the server ids it created or reused, and the later steps take these
 * maps as input, so they must run in that order. Avatar import also records silent clip ids in a
 * shared set that script import reads. Every step updates BusyMessage for progress and appends one
 * summary line per item to the shared done list.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Server clip ids of avatar clips flagged Silent in the manifest; filled while avatars are
    /// imported and read when script clips are rebuilt, so that a clip copied into a script keeps
    /// its silent flag.
    /// </summary>
    private readonly HashSet<string> _caldazaSilentClipIds = new();

    /// <summary>
    /// Returns manifest product key to workspace product id. A product that already exists in the
    /// workspace is reused as is, with no image upload or field update; otherwise its images are
    /// uploaded and a new product is saved. An empty product list returns an empty map without
    /// calling the server.
    /// </summary>
    private async Task<Dictionary<string, Guid>> ImportCaldazaProductsAsync(
        ZipArchive zip, ValraLinManifest m, string temp, string token, Guid ws, List<string> done)
    {
        var ids = new Dictionary<string, Guid>(StringComparer.Ordinal);
        if (m.Products.Count == 0) return ids;

        // The existing product list is fetched once, before the loop, and matching is done against
        // that snapshot.
        var existing = (await _apiClient.ListWorkspaceProductsAsync(BackendUrl, token, ws, null).ConfigureAwait(true)).Items;
        for (var i = 0; i < m.Products.Count; i++)
        {
            var p = m.Products[i];
            BusyMessage = $"Sản phẩm {i + 1}/{m.Products.Count}: {p.Name}";
            // A match needs either a non-blank ExternalId equal ordinally together with a
            // case-insensitive Platform match, or a non-blank Sku equal case-insensitively; for
            // example, manifest Sku "ab-1" reuses an existing product with Sku "AB-1".
            var match = existing.FirstOrDefault(e =>
                (!string.IsNullOrWhiteSpace(p.ExternalId) && e.ExternalId == p.ExternalId &&
                 string.Equals(e.Platform, p.Platform, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(p.Sku) &&
                 string.Equals(e.Sku, p.Sku, StringComparison.OrdinalIgnoreCase)));
            if (match is not null)
            {
                ids[p.Key] = match.Id;
                done.Add($"• Sản phẩm đã có, giữ nguyên: {match.Name}");
                continue;
            }
            var urls = new List<string>();
            // Images are extracted to temp one at a time and uploaded, so the URL list keeps the
            // manifest image order.
            for (var k = 0; k < p.Images.Count; k++)
            {
                BusyMessage = $"Sản phẩm {i + 1}/{m.Products.Count}: ảnh {k + 1}/{p.Images.Count}";
                var file = ValraLin.Extract(zip, m, p.Images[k], temp);
                urls.Add(await _apiClient.UploadProductImageAsync(
                    BackendUrl, token, ws, await File.ReadAllBytesAsync(file).ConfigureAwait(true), Path.GetFileName(file)).ConfigureAwait(true));
            }
            // Sku is trimmed, and blank becomes null; ShortCode is passed through
            // ProductShortCode.Normalize; translations and their FAQs are converted only when
            // present, otherwise null is sent.
            var n = await _apiClient.SaveWorkspaceProductAsync(BackendUrl, token, ws, null, new ApiUpsertWorkspaceProduct(
                p.Name.Trim(),
                p.Category,
                p.IndustryCode,
                p.PriceLabel,
                p.PriceAmount,
                p.Currency,
                p.Promotion,
                p.Description,
                p.SellingPoints,
                p.ShippingInfo,
                p.AfterSalesPolicy,
                p.Variants,
                p.Attributes,
                p.Faq.Select(f => new ApiAiFaq(f.Question, f.Answer)).ToList(),
                urls,
                p.SourceUrl,
                p.Platform,
                p.ExternalId,
                null,
                null,
                string.IsNullOrWhiteSpace(p.Sku) ? null : p.Sku.Trim(),
                string.IsNullOrWhiteSpace(p.ShortCode)
                    ? null
                    : WelroVex.Studio.Domain.Library.ProductShortCode.Normalize(p.ShortCode),
                null,
                p.Language,
                p.Translations?.ToDictionary(
                    kv => kv.Key,
                    kv => new ApiProductTranslation(
                        kv.Value.Name, kv.Value.PriceLabel, kv.Value.Promotion, kv.Value.Description,
                        kv.Value.SellingPoints, kv.Value.ShippingInfo, kv.Value.AfterSalesPolicy,
                        kv.Value.Variants, kv.Value.Faq?.Select(f => new ApiAiFaq(f.Question, f.Answer)).ToList()))
            ), default).ConfigureAwait(true);
            ids[p.Key] = n.Id;
            done.Add($"• Sản phẩm mới: {n.Name} ({urls.Count} ảnh)");
        }
        return ids;
    }

    /// <summary>
    /// Returns manifest avatar key to created avatar id. Missing gender, age and industry become
    /// empty strings; any aspect other than "landscape" becomes "portrait", and any mode other than
    /// AvatarModeLipsync becomes "video". A null create result throws and stops the whole import.
    /// </summary>
    private async Task<Dictionary<string, string>> ImportCaldazaAvatarsAsync(
       ZipArchive zip, ValraLinManifest m, string temp,
       IReadOnlyDictionary<string, Guid> productIds, List<string> done)
    {
        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var a in m.Avatars)
        {
            BusyMessage = $"Avatar {a.Name}: đang tạo…";
            var created = await _remoteLibrary.CreateAiAvatarAsync(new RemoteUpsertAiAvatarRequest(
                null, a.Name.Trim(), (a.Gender ?? "").Trim(), (a.Age ?? "").Trim(),
                (a.Industry ?? "").Trim(), a.Aspect == "landscape" ? "landscape" : "portrait",
                string.IsNullOrWhiteSpace(a.Voice) ? null : a.Voice,
                a.Mode == AvatarModeLipsync ? AvatarModeLipsync : "video")).ConfigureAwait(true)
                ?? throw new InvalidOperationException($"Không tạo được avatar \"{a.Name}\".");
            var clipIds = new List<string>();
            string? firstClipFile = null;
            for (var i = 0; i < a.Clips.Count; i++)
            {
                var c = a.Clips[i];
                BusyMessage = $"Avatar {a.Name}: tải video {i + 1}/{a.Clips.Count}";
                // The extracted clip is renamed in its own folder to a file-system-safe version of
                // its title, replacing any file already there, so the upload carries that name.
                var src = ValraLin.Extract(zip, m, c.File, temp);
                // Giữ tên video (clip.Title hiển thị trong kho) khi đẩy lên filename.
                var named = Path.Combine(Path.GetDirectoryName(src)!,
                    SafeFileName(c.Title, i) + Path.GetExtension(src));
                File.Move(src, named, overwrite: true);
                var up = await _remoteLibrary.UploadAiAvatarVideoAsync(created.Id, named, default, false).ConfigureAwait(true);
                var clipId = up?.ClipId;
                // A missing clip id throws, which stops the remaining clips and avatars; an avatar
                // already created on the server stays in place.
                if (string.IsNullOrEmpty(clipId))
                    throw new InvalidOperationException($"Tải video {i + 1} của \"{a.Name}\" thất bại.");
                // Only the first clip's file is kept, as the fallback source for the poster frame.
                if (i == 0) firstClipFile = named;
                clipIds.Add(clipId);
                // Ghi nhớ clip im tiếng — bước nhập kịch bản gắn cờ theo cờ này (xem ImportCaldazaScriptsAsync)
                if (c.Silent) _caldazaSilentClipIds.Add(clipId);
                // Mode "other" + có sản phẩm gắn → tag sản phẩm
                var product = !string.IsNullOrEmpty(c.Product)
                    && productIds.TryGetValue(c.Product, out var pid) ? (Guid?)pid : null;
                var kind = product is not null && c.Kind == "other" ? "product" : c.Kind;
                await _remoteLibrary.UpsertAvatarClipBindingAsync(clipId,
                    new RemoteUpsertAvatarClipBinding(created.Id, kind, product,
                        c.Topics, (c.Note ?? "").Trim())).ConfigureAwait(true);
                // The transcript is sent only when it is not blank, and it is trimmed.
                if (!string.IsNullOrWhiteSpace(c.Transcript))
                    await _remoteLibrary.UpdateAvatarClipTranscriptAsync(
                        created.Id, clipId, c.Transcript.Trim()).ConfigureAwait(true);
            }
            // Clip order is sent in manifest upload order, and only when there are at least two
            // clips.
            if (clipIds.Count > 1)
                await _remoteLibrary.ReorderAiAvatarClipsAsync(created.Id, clipIds).ConfigureAwait(true);
            BusyMessage = $"Avatar {a.Name}: ảnh bìa";
            // The poster comes from the package when one is named, otherwise from a frame of the
            // first clip at 720 generated on a worker thread; it stays null when neither exists,
            // and the frame helper's result is also checked for null below.
            var poster = !string.IsNullOrEmpty(a.Poster)
                ? ValraLin.Extract(zip, m, a.Poster, temp)
                : firstClipFile is { } vf ? await Task.Run(
                    () => MediaThumbnailGenerator.TryWriteVideoFrame(vf, 720)).ConfigureAwait(true)
                : null;
            if (poster is not null)
            {
                // Poster lỗi không được làm hỏng cả avatar
                try
                {
                    await _remoteLibrary.UploadAiAvatarPosterAsync(created.Id, poster).ConfigureAwait(true);
                }
                catch { }
            }
            ids[a.Key] = created.Id;
            done.Add($"• Avatar mới: {a.Name} ({clipIds.Count} video)");
        }
        return ids;
    }

    /// <summary>
    /// Returns manifest script key to script id. Lookups into avatarIds and productIds use the
    /// indexer, so a script that refers to an avatar or product key missing from those maps throws
    /// KeyNotFoundException.
    /// </summary>
    private async Task<Dictionary<string, Guid>> ImportCaldazaScriptsAsync(
        ValraLinManifest m, IReadOnlyDictionary<string, Guid> productIds,
        IReadOnlyDictionary<string, string> avatarIds, List<string> done)
    {
        var ids = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var s in m.Scripts)
        {
            BusyMessage = $"Kịch bản {s.Name}…";
            string avatarId = avatarIds[s.Avatar];

            var created = await _remoteLibrary.CreateLiveScriptAsync(s.Name.Trim(), s.Mode, avatarId).ConfigureAwait(true);
            // Rebuilds the clips the server created for the new script with their fields
            // unchanged, except Silent, which becomes true when the linked avatar clip is in the
            // silent set.
            var clips = created.Clips.Select(c =>
                new RemoteSaveLiveScriptClip(c.Id, c.Source, c.AvatarClipId, c.Title,
                    c.Kind, c.ProductId, c.Topics, c.Note, c.Transcript, c.AssetId,
                    c.Silent || (c.AvatarClipId is { } cid && _caldazaSilentClipIds.Contains(cid)),
                    c.Hidden)).ToList();
            // A script with no product keys keeps the products the server attached on creation.
            var products = s.Products.Count > 0
                ? s.Products.Select(k => productIds[k]).ToList()
                : created.Products.Select(p => p.Id).ToList();
            var prices = s.ProductPrices.Select(x => new RemoteLiveScriptProductPrice(productIds[x.Product], x.PriceLabel)).ToList();
            // Voice falls back to the server default. A "video" mode script sends an empty line
            // list, and other modes send null; the price list is sent as null when empty.
            await _remoteLibrary.SaveLiveScriptAsync(created.Id, new RemoteSaveLiveScript(
                s.Name.Trim(), avatarId, s.Voice ?? created.Voice, clips, products,
                s.Mode == "video" ? Array.Empty<RemoteSaveAvatarScriptLine>() : null,
                ReplyMode: s.ReplyMode, PlayOrder: s.PlayOrder,
                Language: s.Language, VoiceReply: s.VoiceReply, Ai: s.Ai,
                ProductPrices: prices.Count > 0 ? prices : null,
                ProductLanguage: s.ProductLanguage)).ConfigureAwait(true);
            ids[s.Key] = created.Id;
            done.Add($"• Kịch bản: {s.Name} ({clips.Count} video, {products.Count} sản phẩm)");
        }
        return ids;
    }

    // MARK: - Phiên live

    private async Task ImportCaldazaSessionAsync(
        ZipArchive zip, ValraLinManifest m, string temp,
        IReadOnlyDictionary<string, Guid> productIds,
        IReadOnlyDictionary<string, string> avatarIds,
        IReadOnlyDictionary<string, Guid> scriptIds, List<string> done)
    {
        // A manifest without a session imports nothing here.
        var session = m.Session;
        if (session is null) return;
        // Builds placeholder tokens such as "caldaza:product/{key}" mapped to the new ids; Guids
        // use the hyphenated "D" format. They are replaced in the layout JSON below.
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (slug, id) in productIds) tokens[$"caldaza:product/{slug}"] = id.ToString("D");
        foreach (var (slug, id) in avatarIds) tokens[$"caldaza:avatar/{slug}"] = id;
        foreach (var (slug, id) in scriptIds) tokens[$"caldaza:script/{slug}"] = id.ToString("D");
        for (var i = 0; i < session.Media.Count; i++)
        {
            var media = session.Media[i];
            BusyMessage = $"Phiên live: tải media {i + 1}/{session.Media.Count}";
            var file = ValraLin.Extract(zip, m, media.File, temp);
            var asset = await _remoteLibrary.UploadAsync(
                media.Kind, string.IsNullOrWhiteSpace(media.Name) ? media.Key : media.Name, file).ConfigureAwait(true);
            tokens[$"caldaza:media/{media.Key}"] = asset.Id;
        }
        BusyMessage = "Phiên live: đang tạo…";
        var title = string.IsNullOrWhiteSpace(session.Title) ? m.Title : session.Title.Trim();
        // The session is created from the imported script, then read back so that its server-owned
        // fields are available.
        var created = await _remoteLibrary.CreateSessionFromLiveScriptAsync(
            scriptIds[session.Script], title, session.Portrait).ConfigureAwait(true);
        var doc = await _remoteLibrary.GetStudioSessionAsync(created.Id).ConfigureAwait(true)
            ?? throw new InvalidOperationException("Không đọc được phiên live vừa tạo.");
        // Tokens are substituted into the raw layout JSON before it is deserialized with
        // CaldazaLayoutJson, so the placeholders come out as real ids.
        var layout = JsonSerializer.Deserialize<RemoteStudioSessionDocument>(
            ValraLin.ResolveTokens(session.Layout.GetRawText(), tokens), CaldazaLayoutJson)
            ?? throw new InvalidOperationException("Bố cục phiên live trong gói bị lỗi.");
        // Identity, revision, avatar and script fields are taken from the session just read, so
        // the put replaces the new session's document at its current revision instead of using the
        // package values.
        layout.Id = doc.Id; layout.WorkspaceId = doc.WorkspaceId; layout.Revision = doc.Revision;
        layout.AvatarId = doc.AvatarId; layout.AvatarAssetId = doc.AvatarAssetId;
        layout.AvatarPlaylistAssetIds = doc.AvatarPlaylistAssetIds; layout.LiveScriptId = doc.LiveScriptId;
        layout.HostStats = null; layout.CameraDeviceId = null;  // Live Host của máy nhận
        await _remoteLibrary.PutStudioSessionAsync(layout, created.Id).ConfigureAwait(true);
        done.Add($"• Phiên live: {title} ({session.Media.Count} media, {layout.TextLayers.Count} chữ) — vào phiên là Go Live");
    }

    /// <summary>
    /// Blank titles become "Video {index + 1}", so index 0 gives "Video 1". Each invalid file-name
    /// character becomes '_', so "A/B" gives "A_B", and the result is cut to at most 80 characters.
    /// </summary>
    private static string SafeFileName(string title, int index)
    {
        var name = string.IsNullOrWhiteSpace(title) ? $"Video {index + 1}" : title.Trim();
        foreach (var ch in Path.GetInvalidFileNameChars())
            name = name.Replace(ch, '_');
        return name.Length <= 80 ? name : name.Substring(0, 80);
    }
}
