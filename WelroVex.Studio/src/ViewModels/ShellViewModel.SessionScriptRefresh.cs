/*
 * Loads the workspace's billing data to fill the account plan, credit, storage and device panel,
 * and rebuilds the current session's clip and product lists from a live script. The session
 * refresh reuses the cached live script when its id matches, otherwise fetches it, then localizes
 * workspace products to the script's product language before applying them. A generation number
 * lets a newer refresh win over an older one still awaiting network calls. Shopee item lookup maps
 * a workspace product to a shop and item id pair, honoring the shop currently live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.Products;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;
#pragma warning restore CS8618 // Non-nullable field must contain a value

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a RefreshAccountUsageCommand from this method for binding.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAccountUsageAsync()
    {
        AuthSessionState st = _authStore.Load();
        // Needs a token, a parseable workspace id and a backend URL; otherwise shows a sign-in
        // prompt and returns without touching the busy flag.
        if (string.IsNullOrWhiteSpace(st.AccessToken) ||
            !Guid.TryParse(st.WorkspaceId, out Guid wsId) ||
            string.IsNullOrWhiteSpace(BackendUrl))
        {
            AccountUsageStatus = "Đăng nhập để xem gói và mức dùng.";
            return;
        }

        // Stops overlapping requests; clearing the status removes an error left by a previous
        // attempt.
        if (IsAccountUsageBusy) return;
        IsAccountUsageBusy = true;
        AccountUsageStatus = "";

        try
        {
            ApiWorkspaceBilling b = await _apiClient.GetWorkspaceBillingAsync(BackendUrl, st.AccessToken, wsId).ConfigureAwait(true);

            // The effective plan code wins over the plan code, with free as fallback; lowercasing
            // keeps the comparisons below case-insensitive.
            string code = (b.EffectivePlanCode ?? b.PlanCode ?? "free").ToLowerInvariant();
            AccountPlanName = PlanDisplayName(code);
            AccountPlanIsFree = code == "free";
            // Free plans show trial ended when expired, else the trial end date or a default trial
            // text; paid plans show a grace end, a free-limits notice or the period end, with a
            // dash when the date is missing.
            AccountPlanDetail = code == "free"
                ? b.PlanStatus == "expired"
                    ? "Hết dùng thử — nâng cấp để tiếp tục live"
                    : b.CurrentPeriodEnd is { } te
                        ? "Dùng thử đến " + te.LocalDateTime.ToString("dd/MM/yyyy", ViCulture)
                        : "Dùng thử 7 ngày"
                : b.PlanStatus switch
                {
                    "grace" => "Đã hết hạn — ân hạn đến " + (b.GraceUntil?.LocalDateTime.ToString("dd/MM/yyyy", ViCulture) ?? "—"),
                    "expired" => "Đã hết hạn — đang dùng giới hạn gói Free",
                    _ => "Hết hạn " + (b.CurrentPeriodEnd?.LocalDateTime.ToString("dd/MM/yyyy", ViCulture) ?? "—"),
                };

            AccountCreditsText = b.CreditBalance.ToString("N0", ViCulture);
            AccountStorageText = $"{GbLabel(b.StorageUsedBytes)} / {GbLabel(b.StorageLimitBytes)}";
            // A zero limit yields 0 instead of dividing by zero; e.g. 3 GB used of 10 GB gives 30,
            // and usage over the limit clamps to 100.
            AccountStoragePercent = b.StorageLimitBytes > 0
                ? Math.Clamp(b.StorageUsedBytes * 100.0 / b.StorageLimitBytes, 0, 100)
                : 0;
            // Free space is floored at zero when usage exceeds the limit.
            AccountStorageNote = "Còn trống " + GbLabel(Math.Max(0, b.StorageLimitBytes - b.StorageUsedBytes));

            // At least one device is reported; e.g. 0 in use with a maximum of 3 shows "1 / 3" and
            // about 33%.
            int inUse = Math.Max(b.DevicesInUse, 1);
            AccountDevicesText = $"{inUse} / {b.MaxDevices}";
            AccountDevicesPercent = b.MaxDevices > 0 ? Math.Clamp(inUse * 100.0 / b.MaxDevices, 0, 100) : 0;
            AccountDevicesNote = "Thiết bị dùng cùng lúc";
        }
        catch (Exception ex)
        {
            // Any failure shows its message, and the usage fields keep their earlier values.
            AccountUsageStatus = "Không tải được gói và mức dùng: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed call does not leave the command blocked.
            IsAccountUsageBusy = false;
        }
    }

    /// <summary>The product's copy in the script's product language, or its base copy when none is set.</summary>
    private static ApiWorkspaceProduct WithEffectiveProductLanguage(ApiWorkspaceProduct product, string? language) =>
        string.IsNullOrWhiteSpace(language) ? product : product.Localized(language);

    private async Task RefreshSessionLiveScriptAsync(Guid scriptId, int gen)
    {
        // A fetch failure is swallowed, leaving script null so the refresh ends at the generation
        // check.
        RemoteLiveScript? script = _sessionLiveScript?.Id == scriptId ? _sessionLiveScript : null;

        if (script is null)
        {
            try { script = await _remoteLibrary.GetLiveScriptAsync(scriptId).ConfigureAwait(true); } catch { }
        }

        string? productLanguage = script?.EffectiveProductLanguage;

        IReadOnlyList<ApiWorkspaceProduct> wsProductsRaw = await LoadWorkspaceProductsAsync(false).ConfigureAwait(true);
        List<ApiWorkspaceProduct> wsProducts = wsProductsRaw
            .Select(p => WithEffectiveProductLanguage(p, productLanguage))
            .ToList();

        IReadOnlyList<RemoteAvatarClipBinding> bindings = Array.Empty<RemoteAvatarClipBinding>();
        // Clip bindings are only requested for non-lipsync scripts with an avatar id; a failure
        // leaves the list empty.
        if (script is not null && script.Mode != AvatarModeLipsync)
        {
            string? avatarId = script.AvatarId;
            if (!string.IsNullOrEmpty(avatarId))
            {
                try { bindings = await _remoteLibrary.ListAvatarClipBindingsAsync(avatarId).ConfigureAwait(true); }
                catch { }
            }
        }
        // Checked after every await: if another refresh changed the generation, or no script was
        // loaded, nothing is changed.
        if (gen != _sessionProductsGen || script is null) return;

        _sessionLiveScript = script;
        // Only lipsync scripts get an avatar script built from their fields; other modes clear it.
        _sessionAvatarScript = script.Mode == AvatarModeLipsync
            ? new RemoteAvatarScript(script.AvatarId ?? "", script.Voice, script.Products, script.Lines, script.UpdatedAt)
            : null;

        IReadOnlyList<MediaCardVm> live = AvatarLibrary.Where(c => !c.IsAddSlot && !c.Item.IsLibraryOnly).ToList();

        // Keeps clips whose path language matches the script's product language, ignoring case, or
        // all clips when none is set; each is matched to a library card by cloud asset id.
        _sessionClips = script.Clips
            .Where(c => string.IsNullOrWhiteSpace(productLanguage) || string.Equals(productLanguage, ProductMessageLanguage.ForClipPath(c), StringComparison.OrdinalIgnoreCase))
            .Select(c =>
            {
                // As BuildSessionClips: only a clip whose file is on this machine gets a path.
                var local = live.FirstOrDefault(x =>
                    string.Equals(x.Item.CloudAssetId, c.AssetId, StringComparison.OrdinalIgnoreCase));
                // The path is null when no card matches or its file is missing.
                var path = local is not null && File.Exists(local.LocalPath) ? local.LocalPath : null;
                return new SessionClipInfo(
                    c.Id, c.AssetId ?? "", c.Title, c.Kind, c.ProductId, c.ProductName ?? "", c.Topics ?? [],
                    path!, c.Transcript ?? "", c.Note ?? "", IsSilent: c.Silent);
            })
            .ToList();

        IReadOnlyList<Guid> hidden = script.HiddenProductIds ?? Array.Empty<Guid>();
        RefreshIdleClipPaths();

        bool clipMode = _sessionHostMode == "clip";
        List<SessionProductVm> combined = new();
        // Products from clips come first, in clip order and deduplicated by id; the hidden list
        // applies only to the script's product entries below.
        foreach (RemoteLiveScriptClip ck in script.Clips.Where(ck =>
            string.IsNullOrWhiteSpace(productLanguage) || string.Equals(productLanguage, ProductMessageLanguage.ForClipPath(ck), StringComparison.OrdinalIgnoreCase)))
        {
            if (ck.ProductId is null || combined.Any(p => p.Id == ck.ProductId))
                continue;
            // A product is marked ready only in clip mode with at least one local, non-idle,
            // non-silent clip; e.g. two local clips, one silent, gives 1.
            int ready = _sessionClips.Count(x => x.ProductId == ck.ProductId && x.LocalPath is not null && !x.IsIdle && !x.IsSilent);
            combined.Add(new SessionProductVm(ck.ProductId!.Value, ck.ProductName ?? "Sản phẩm", true,
                script.Clips.Count(x => x.ProductId == ck.ProductId),
                clipMode && ready > 0));
        }
        foreach (RemoteAvatarScriptProduct p in script.Products)
        {
            if (combined.Any(x => x.Id == p.Id) || hidden.Contains(p.Id))
                continue;

            // Line counts are kept only for lipsync scripts; other modes pass 0.
            combined.Add(new SessionProductVm(p.Id, p.Name, true, script.Mode == AvatarModeLipsync ? script.Lines.Count(l => l.ProductId == p.Id) : 0, false));
        }

        ApplySessionProducts(combined, wsProducts);
    }

    /// <summary>
    /// Takes shop and item ids from the product's source URL, then its external id; returns null
    /// when neither parses or on any exception.
    /// </summary>
    private async Task<ApiShopeeLiveItemRef?> ResolveLiveItemForProductAsync(Guid productId)
    {
        try
        {
            IReadOnlyList<ApiWorkspaceProduct> workspaceProducts =
                await LoadWorkspaceProductsAsync(false).ConfigureAwait(true);
            ApiWorkspaceProduct? wp = workspaceProducts.FirstOrDefault(x => x.Id == productId);
            if (wp is null) return null;

            long shopId = 0;
            long itemId = 0;
            if (!string.IsNullOrWhiteSpace(wp.SourceUrl) &&
                ShopeeProductLink.TryParse(wp.SourceUrl, out shopId, out itemId))
            { }
            else if (!string.IsNullOrWhiteSpace(wp.ExternalId) &&
                ShopeeProductLink.TryParse(wp.ExternalId, out shopId, out itemId))
            { }
            else return null;

            // A parsed shop id of zero falls back to the live shop; with live shop 100, a product
            // from shop 200 is rejected.
            if (shopId <= 0) shopId = _shopeeLiveShopId;
            if (shopId <= 0 || itemId <= 0) return null;
            if (_shopeeLiveShopId > 0 && shopId != _shopeeLiveShopId) return null;

            return new ApiShopeeLiveItemRef(shopId, itemId);
        }
        catch { return null; }
    }
}
