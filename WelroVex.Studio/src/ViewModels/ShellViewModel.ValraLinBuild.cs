/*
 * Builds a session-level pack for a live session card: it reads the session, its live script and
 * that script's avatar, then downloads product images, avatar clips, an optional poster and decor
 * media into the temp folder. Every download is recorded in a map from pack entry path to temp
 * file, and the manifest refers to those entry paths. Products get keys p1, p2…, media get m1,
 * m2…, and the avatar and script use fixed keys. The serialized session layout is then rewritten
 * so asset and product ids point at these pack keys. Download failures become lines in the
 * caller's notes list where the code catches them, but a failed clip download or a missing
 * session, script or avatar aborts the export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Collects a live session (script, avatar, products, decor media) into a pack manifest
    /// plus the map of pack entry paths to the downloaded temp files.
    /// </summary>
    private async Task<(ValraLinManifest Manifest, Dictionary<string, string> Files)> BuildValraLinFromSessionAsync(
        HomeSessionCardVm card, string token, Guid ws, string temp, List<string> notes)
    {
        // Only one avatar and one script go into a pack, so fixed keys are enough; clips, the
        // poster entry path and the session all refer to them.
        const string avatarKey = "a1";
        const string scriptKey = "s1";

        // All temp names are fixed per slot (pN-M.img, clip-N.bin, poster.bin, mN.bin), so reusing
        // a folder overwrites earlier files.
        Directory.CreateDirectory(temp);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);

        BusyMessage = "Đang đọc phiên live…";
        // Each await uses ConfigureAwait(true) so work resumes on the captured context, where the
        // BusyMessage progress updates are made.
        var session = await _remoteLibrary.GetStudioSessionAsync(card.Id, CancellationToken.None).ConfigureAwait(true)
            ?? throw new InvalidOperationException("Không đọc được phiên live.");

        // A session without a script id that parses as a Guid cannot be exported, so this throws.
        if (!Guid.TryParse(session.LiveScriptId, out var scriptId))
        {
            throw new InvalidOperationException("Phiên chưa có kịch bản live — gắn kịch bản cho phiên rồi xuất lại.");
        }

        var script = await _remoteLibrary.GetLiveScriptAsync(scriptId, CancellationToken.None).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(script.AvatarId))
        {
            throw new InvalidOperationException("Kịch bản chưa có avatar.");
        }

        var avatar = await _remoteLibrary.GetAiAvatarAsync(script.AvatarId, CancellationToken.None).ConfigureAwait(true)
            ?? throw new InvalidOperationException("Không đọc được avatar của kịch bản.");

        var bindingList = await _remoteLibrary.ListAvatarClipBindingsAsync(avatar.Id, CancellationToken.None).ConfigureAwait(true);
        // Bindings are looked up by clip id, ignoring case; ToDictionary throws if two bindings
        // share a clip id.
        var bindings = bindingList.ToDictionary(b => b.ClipId, StringComparer.OrdinalIgnoreCase);

        // Ids from script products, session extras and clip bindings are merged in first-seen
        // order; unparsable extra ids become Guid.Empty and are dropped. Example: script [A,B],
        // extras ["B","x"], a binding to C gives [A,B,C].
        var productIds = script.Products.Select(p => p.Id)
            .Concat(session.ExtraProductIds.Select(id => Guid.TryParse(id, out var g) ? g : Guid.Empty))
            .Concat(bindings.Values.Where(b => b.ProductId.HasValue).Select(b => b.ProductId!.Value))
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // Only the Items of the returned result are searched, so an id not found there is skipped
        // below with a note.
        var page = await _apiClient.ListWorkspaceProductsAsync(BackendUrl, token, ws, null, CancellationToken.None).ConfigureAwait(true);
        var workspaceProducts = page.Items;

        var productKey = new Dictionary<Guid, string>();
        var packProducts = new List<ValraLinProduct>();
        foreach (var id in productIds)
        {
            var product = workspaceProducts.FirstOrDefault(p => p.Id == id);
            if (product is null)
            {
                notes.Add("• Bỏ qua 1 sản phẩm không còn trong thư viện.");
                continue;
            }

            // Keys count the products actually kept, so skipped ids leave no gaps: if A is missing
            // and B is found, B becomes p1.
            var key = $"p{packProducts.Count + 1}";
            productKey[id] = key;

            var images = new List<string>();
            // At most 12 URLs are fetched, and a null list counts as empty.
            foreach (var url in (product.ImageUrls ?? Array.Empty<string>()).Take(12))
            {
                BusyMessage = $"Sản phẩm {packProducts.Count + 1}/{productIds.Count}: ảnh {images.Count + 1}";
                // The file number is the count of images already saved, so a failed fetch leaves
                // its slot to the next URL. Example: URL 1 fails and URL 2 succeeds, so URL 2 is
                // stored as p1-1.img and products/p1/1.ext.
                var imagePath = Path.Combine(temp, $"{key}-{images.Count + 1}.img");
                try
                {
                    await File.WriteAllBytesAsync(imagePath, await CaldazaImageHttp.GetByteArrayAsync(url).ConfigureAwait(true)).ConfigureAwait(true);
                }
                catch
                {
                    // Any fetch or write error skips just this image; the shortfall is reported
                    // after the loop.
                    continue;
                }

                // The entry extension comes from ValraLin.SniffImageExtension run on the
                // downloaded file.
                var entry = $"products/{key}/{images.Count + 1}{ValraLin.SniffImageExtension(imagePath)}";
                files[entry] = imagePath;
                images.Add(entry);
            }

            // This compares against every URL, including those beyond the cap. A product with more
            // URLs than 12 is therefore reported as partly downloaded even when
            // no fetch failed.
            if (images.Count < (product.ImageUrls?.Count ?? 0))
            {
                notes.Add($"• {product.Name}: tải được {images.Count}/{product.ImageUrls!.Count} ảnh.");
            }

            // Most fields are copied as is. A null FAQ becomes an empty list, a blank short code
            // becomes null, and translations are kept only when there is at least one.
            packProducts.Add(new ValraLinProduct
            {
                Key = key,
                Name = product.Name,
                Category = product.Category,
                IndustryCode = product.IndustryCode,
                PriceLabel = product.PriceLabel,
                PriceAmount = product.PriceAmount,
                Currency = product.Currency,
                Promotion = product.Promotion,
                Description = product.Description,
                SellingPoints = product.SellingPoints,
                ShippingInfo = product.ShippingInfo,
                AfterSalesPolicy = product.AfterSalesPolicy,
                Variants = product.Variants,
                Attributes = product.Attributes,
                Faq = (product.Faq ?? Array.Empty<ApiAiFaq>())
                    .Select(f => new ValraLinFaq(f.Question, f.Answer))
                    .ToList(),
                Sku = product.Sku,
                ShortCode = string.IsNullOrWhiteSpace(product.ShortCode) ? null : product.ShortCode,
                SourceUrl = product.SourceUrl,
                Platform = product.Platform,
                ExternalId = product.ExternalId,
                Images = images,
                Language = product.Language,
                Translations = product.Translations is { Count: > 0 } translations
                    ? translations.ToDictionary(
                        kv => kv.Key,
                        kv => new ValraLinProductTranslation { Name = kv.Value.Name, Description = kv.Value.Description })
                    : null,
            });
        }

        var clips = new List<ValraLinClip>();
        // Clips are numbered in SortOrder, so avatars/a1/clips/1 is the lowest SortOrder.
        var orderedClips = avatar.Clips.OrderBy(c => c.SortOrder).ToList();
        for (var i = 0; i < orderedClips.Count; i++)
        {
            var clip = orderedClips[i];
            BusyMessage = $"Avatar {avatar.Name}: video {i + 1}/{orderedClips.Count}";
            var clipPath = Path.Combine(temp, $"clip-{i + 1}.bin");
            // This download is not wrapped in try, so one failed clip aborts the whole export.
            await _remoteLibrary.DownloadCatalogContentAsync(clip.AssetId, clipPath, CancellationToken.None).ConfigureAwait(true);

            // The clip is named .webm only when the sniffed extension is .webm; anything else is
            // named .mp4.
            var entry = $"avatars/{avatarKey}/clips/{i + 1}{(ValraLin.SniffImageExtension(clipPath) == ".webm" ? ".webm" : ".mp4")}";
            files[entry] = clipPath;

            // A clip without a binding still goes in, with kind "other", no product, no topics and
            // no note.
            bindings.TryGetValue(clip.Id, out var binding);
            clips.Add(new ValraLinClip
            {
                File = entry,
                Title = clip.Title,
                Kind = binding?.Kind is { } kind && ValraLinClip.Kinds.Contains(kind) ? kind : "other",
                Product = binding?.ProductId is { } boundProductId && productKey.TryGetValue(boundProductId, out var boundKey) ? boundKey : null,
                Transcript = string.IsNullOrWhiteSpace(clip.Transcript) ? null : clip.Transcript,
                Topics = binding?.Topics ?? Array.Empty<string>(),
                Note = string.IsNullOrWhiteSpace(binding?.Note) ? null : binding!.Note,
            });
        }

        string? poster = null;
        // The poster is optional: no asset id means no poster, and a failed download or sniff
        // leaves it null without adding a note.
        var posterAssetId = ExtractCatalogAssetId(avatar.PosterContentPath);
        if (!string.IsNullOrEmpty(posterAssetId))
        {
            try
            {
                var posterPath = Path.Combine(temp, "poster.bin");
                await _remoteLibrary.DownloadCatalogContentAsync(posterAssetId, posterPath, CancellationToken.None).ConfigureAwait(true);
                poster = $"avatars/{avatarKey}/poster" + ValraLin.SniffImageExtension(posterPath);
                files[poster] = posterPath;
            }
            catch
            {
                poster = null;
            }
        }

        if (avatar.Mode == AvatarModeLipsync)
        {
            notes.Add("• Kịch bản nhép miệng: câu thoại (giọng đọc) chưa đi theo gói — khách mở kịch bản để tạo lại giọng.");
        }

        if (script.Uploads is { Count: > 0 })
        {
            notes.Add($"• {script.Uploads.Count} video tải riêng cho kịch bản (không thuộc avatar) chưa đi theo gói.");
        }

        // Script products and prices keep only ids that received a pack key, in the script's
        // order; null prices count as empty.
        var packScript = new ValraLinScript
        {
            Key = scriptKey,
            Name = script.Name,
            Mode = script.Mode,
            Avatar = avatarKey,
            Voice = script.Voice,
            ReplyMode = script.ReplyMode,
            PlayOrder = script.PlayOrder,
            Language = script.Language,
            ProductLanguage = script.ProductLanguage,
            VoiceReply = script.VoiceReply,
            Ai = script.Ai,
            Products = script.Products
                .Where(p => productKey.ContainsKey(p.Id))
                .Select(p => productKey[p.Id])
                .ToList(),
            ProductPrices = (script.ProductPrices ?? Array.Empty<RemoteLiveScriptProductPrice>())
                .Where(p => productKey.ContainsKey(p.ProductId))
                .Select(p => new ValraLinProductPrice(productKey[p.ProductId], p.PriceLabel))
                .ToList(),
        };

        // Maps each downloaded asset id to its "caldaza:media/mN" reference and stops a repeated
        // asset from being fetched twice.
        var assetMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var media = new List<ValraLinMedia>();
        // Layers with a blank asset id get no media entry here.
        foreach (var layer in session.DecorLayers.Where(l => !string.IsNullOrWhiteSpace(l.AssetId)))
        {
            if (assetMap.ContainsKey(layer.AssetId))
            {
                continue;
            }

            // As with product images, a failed layer leaves its mN key and temp path to the next
            // layer.
            var key = $"m{media.Count + 1}";
            BusyMessage = $"Phiên live: media {media.Count + 1}";
            var mediaPath = Path.Combine(temp, key + ".bin");
            try
            {
                // The content download is tried first and the catalog download second; only when
                // both fail is the layer noted and left out of the pack.
                await _remoteLibrary.DownloadContentAsync(layer.AssetId, mediaPath, CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                try
                {
                    await _remoteLibrary.DownloadCatalogContentAsync(layer.AssetId, mediaPath, CancellationToken.None).ConfigureAwait(true);
                }
                catch
                {
                    notes.Add("• Không tải được lớp \"" + layer.DisplayName + "\" — bỏ khỏi gói.");
                    continue;
                }
            }

            var entry = "session/media/" + key + ValraLin.SniffImageExtension(mediaPath);
            files[entry] = mediaPath;
            media.Add(new ValraLinMedia
            {
                Key = key,
                File = entry,
                Kind = string.IsNullOrWhiteSpace(layer.Kind) ? "decor_image" : layer.Kind,
                Name = layer.DisplayName,
            });
            assetMap[layer.AssetId] = "caldaza:media/" + key;
        }

        // The session is serialized with CaldazaLayoutJson, and the fields in
        // CaldazaLayoutIdentityFields are removed from the layout.
        var layout = JsonSerializer.SerializeToNode(session, CaldazaLayoutJson)!.AsObject();
        foreach (var field in CaldazaLayoutIdentityFields)
        {
            layout.Remove(field);
        }

        if (layout["decorLayers"] is JsonArray layers)
        {
            // The layers are copied with ToList first because nodes are removed from the array
            // during the loop. Layers whose assetId was not downloaded, including empty ids, are
            // dropped, while layers with no assetId stay.
            foreach (var layerNode in layers.OfType<JsonObject>().ToList())
            {
                var assetId = layerNode["assetId"]?.GetValue<string>();
                if (assetId != null && !assetMap.ContainsKey(assetId))
                {
                    layers.Remove(layerNode);
                }
            }
        }

        // Asset ids are replaced only as whole JSON strings or as "decor:"-prefixed strings, with
        // an exact case match.
        var json = layout.ToJsonString();
        foreach (var (assetId, reference) in assetMap)
        {
            json = json
                .Replace("\"" + assetId + "\"", "\"" + reference + "\"", StringComparison.Ordinal)
                .Replace("\"decor:" + assetId + "\"", "\"decor:" + reference + "\"", StringComparison.Ordinal);
        }

        // Only products that received a key are rewritten, so ids of skipped products stay as they
        // were in the layout.
        foreach (var (productId, key) in productKey)
        {
            // Product ids are replaced anywhere in the text, even inside longer strings. The match
            // is case-insensitive, so both lower-case "D"-format ids and upper-case forms become
            // "caldaza:product/pN".
            json = Regex.Replace(json, Regex.Escape(productId.ToString("D")), "caldaza:product/" + key, RegexOptions.IgnoreCase);
        }

        // CreatedAt is UTC time to the second with a Z suffix, formatted with the invariant
        // culture.
        var manifest = new ValraLinManifest
        {
            Level = "session",
            Title = card.Title,
            Language = script.Language,
            CreatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            Generator = "WelroVex Studio",
            Products = packProducts,
            Avatars =
            [
                new ValraLinAvatar
                {
                    // The mode is kept only when it is the lipsync value, otherwise it becomes
                    // "video"; aspect is landscape only on an exact "landscape" match, otherwise
                    // portrait.
                    Key = avatarKey,
                    Name = avatar.Name,
                    Gender = avatar.GenderTag,
                    Age = avatar.AgeTag,
                    Industry = avatar.Industry,
                    Mode = avatar.Mode == AvatarModeLipsync ? AvatarModeLipsync : "video",
                    Aspect = avatar.AspectDefault == "landscape" ? "landscape" : "portrait",
                    Voice = avatar.SuggestedVoiceId,
                    Poster = poster,
                    Clips = clips,
                },
            ],
            Scripts = [packScript],
            Session = new ValraLinSession
            {
                Title = card.Title,
                Script = scriptKey,
                Portrait = card.IsPortrait,
                Media = media,
                Layout = JsonDocument.Parse(json).RootElement.Clone(),
            },
        };

        // Each key in files is an entry path that the manifest references, and each value is the
        // temp file to pack under that path.
        return (manifest, files);
    }
}
