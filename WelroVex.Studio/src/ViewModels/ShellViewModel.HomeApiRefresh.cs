/*
 * Fills the shell's home screen from a backend login, the local thumbnail index and the remote
 * library: signed-in state, session cards, template and avatar catalogs, guide steps and the
 * filter lists that decide what is visible. ApplyBackendSession copies a session into bound
 * properties and the auth store, and points the remote library at the session's workspace.
 * SeedHomeCards builds session cards from the local index. RefreshHomeFromApiAsync then replaces
 * each collection with remote data, but only when the fetch returns items. Poster images are
 * downloaded by background tasks after the card lists exist. Filter options are rebuilt after data
 * changes and keep the current selection when its value still exists.
 */
using System.Globalization;
using System.IO;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using System.Threading.Tasks;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Applies a successful backend session to the view model and persists a snapshot of it. A null
    /// StaffCreditsUsedToday becomes 0, and null Roles or Permissions are saved as empty lists.
    /// EnabledFeatures is copied with ToList, so this method expects it to be non-null.
    /// </summary>
    private void ApplyBackendSession(ApiBackendSession session)
    {
        IsAuthenticated = true;
        StaffRole = session.StaffRole;
        StaffPermissions = session.StaffPermissions;
        StaffCreditDailyLimit = session.StaffCreditDailyLimit;
        StaffCreditsUsedToday = session.StaffCreditsUsedToday ?? 0;
        CurrentUserEmail = session.Email;
        UserInitials = InitialsFromEmail(session.Email);
        BackendPlanLabel = FormatPlanCredits(session.Plan, session.Credits);
        ApplyPlanBadge(session.Plan);
        CachePlanCredits(session.Plan, session.Credits);
        ApplyAuthClaims(session.Roles, session.Permissions);
        // The home refresh and both poster hydrators return early while the remote library is not
        // configured, so this call has to come before they run.
        ConfigureRemoteLibraryFromSession(session.BaseUri, session.WorkspaceId, session.AccessToken);
        _authStore.Save(new AuthSessionState
        {
            IsAuthenticated = true,
            Email = session.Email,
            BackendUrl = session.BaseUri.ToString().TrimEnd('/'),
            ApiVersion = session.ApiVersion,
            Environment = session.Environment,
            Plan = session.Plan,
            Credits = session.Credits,
            StorageLimitBytes = session.StorageLimitBytes,
            GraceUntil = session.GraceUntil,
            EnabledFeatures = session.EnabledFeatures.ToList(),
            Roles = session.Roles?.ToList() ?? [],
            Permissions = session.Permissions?.ToList() ?? [],
            AccessToken = session.AccessToken,
            UserId = session.UserId,
            WorkspaceId = session.WorkspaceId
        });
        BackendUrl = session.BaseUri.ToString().TrimEnd('/');
        ApplyDeviceUsage(session.DevicesInUse, session.MaxDevices, session.PlanStatus, session.GraceUntil);
        StartDeviceHeartbeat();
        RefreshRenewalNoticeAsync(force: true);
    }

    /// <summary>
    /// When all four home collections already hold items, this only rebuilds the guide, the
    /// template filters, the add slot and the template view, then returns. It skips the avatar
    /// filters and the voice preview. Otherwise it loads session cards from the local thumbnail
    /// index, but only if MySessions is empty, and then rebuilds every derived list.
    /// </summary>
    private void SeedHomeCards()
    {
        if (MySessions.Count > 0 && DiscoverTemplates.Count > 0 && HomeAvatarSamples.Count > 0 && HomeVoiceSamples.Count > 0)
        {
            RebuildGuideSteps();
            RebuildTemplateIndustryFilterOptions();
            RebuildTemplateAspectFilterOptions();
            EnsureAddTemplateSlot();
            RefreshTemplateActionLabels();
            RefreshVisibleTemplates();
            return;
        }

        var usageFmt = _localizer["Home_UsageCount"];
        // A blank localizer result, or one starting with '[', is treated as a missing translation
        // and replaced by the built-in format.
        if (string.IsNullOrWhiteSpace(usageFmt) || usageFmt.StartsWith('['))
        {
            usageFmt = "Đã dùng {0}";
        }

        if (MySessions.Count == 0)
        {
            var saved = SessionThumbnailStore.LoadIndex();
            if (saved.Count > 0)
            {
                foreach (var record in saved)
                {
                    // A thumbnail is decoded only when the record has a path and the file is still
                    // on disk. A missing file leaves the card without an image and does not fail
                    // the load.
                    var thumbStream = !string.IsNullOrWhiteSpace(record.ThumbnailPath) && File.Exists(record.ThumbnailPath)
                        ? SessionThumbnailStore.LoadForUi(record.ThumbnailPath, maxWidth: 360)
                        : null;
                    // When the image loads, orientation comes from the image itself. Otherwise the
                    // flag stored in the index is used.
                    var isPortrait = thumbStream is not null
                        ? SessionThumbnailStore.InferPortraitFromImage(thumbStream)
                        : record.IsPortrait;
                    var vm = new HomeSessionCardVm(record.Id, record.Title, record.Subtitle, false, isPortrait)
                    {
                        LastLiveLabel = string.IsNullOrWhiteSpace(record.Subtitle) ? "—" : record.Subtitle,
                        AccentHex = "#FF3366",
                        UpdatedUtc = record.UpdatedUtc != default
                            ? new DateTimeOffset(DateTime.SpecifyKind(record.UpdatedUtc, DateTimeKind.Utc))
                            : null
                    };
                    vm.LastOpenedUtc = vm.UpdatedUtc;
                    vm.ApplyLiveHistory(CachedLivePlatforms(record), record.LastLiveUtc);
                    if (thumbStream is not null)
                    {
                        vm.SetThumbnail(record.ThumbnailPath, thumbStream);
                    }

                    MySessions.Add(vm);
                }
            }
        }

        RebuildGuideSteps();
        RebuildTemplateIndustryFilterOptions();
        RebuildTemplateAspectFilterOptions();
        EnsureAddTemplateSlot();

        EnsureAddAvatarSlot();
        RebuildAvatarFilterOptions();
        RefreshVisibleExploreAvatars();
        RefreshTemplateActionLabels();
        RefreshVisibleTemplates();
        RefreshHomeVoicePreview();
        // The first card is auto-selected only if nothing is selected yet. Both SelectedSession
        // and the card's own IsSelected flag are set, so the list and the detail view agree.
        if (MySessions.Count > 0 && SelectedSession is null)
        {
            SelectedSession = MySessions[0];
            MySessions[0].IsSelected = true;
        }

        RefreshHomeStats();
    }

    /// <summary>
    /// Does nothing until the remote library is configured. IsHomeDataLoading is reset in the
    /// finally block even if the core refresh throws. In that case the exception propagates, and
    /// the import step below runs only after a refresh completes.
    /// </summary>
    private async Task RefreshHomeFromApiAsync()
    {
        if (!_remoteLibrary.IsConfigured)
        {
            return;
        }

        IsHomeDataLoading = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, because the code after each
            // await changes bound collections and properties.
            await RefreshHomeFromApiCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            IsHomeDataLoading = false;
        }

        ImportDiagValraLinIfEnabled();
    }

    /// <summary>
    /// Loads sessions, templates and avatars in turn, each inside its own try block. A failure or
    /// an empty result leaves that collection exactly as it was and does not stop the next fetch.
    /// Session and template failures are silent; an avatar failure is reported through LastError.
    /// Voices and the catalog config are then loaded, and the filters, selection and stats are
    /// rebuilt.
    /// </summary>
    private async Task RefreshHomeFromApiCoreAsync()
    {
        LoadReceivedSessionSharesAsync();

        // Same missing-translation rule as in SeedHomeCards; here the format feeds each template's
        // usage label.
        var usageFmt = _localizer["Home_UsageCount"];
        if (string.IsNullOrWhiteSpace(usageFmt) || usageFmt.StartsWith('['))
        {
            usageFmt = "Đã dùng {0}";
        }

        // Sessions take an accent from a hash of their Id. Templates and avatars take accents by
        // position, so the ninth item reuses the first colour.
        var accents = new[] { "#FF3366", "#A855F7", "#38BDF8", "#FB7185", "#F59E0B", "#22D3EE", "#FF5E62", "#818CF8" };

        try
        {
            var remoteSessions = await _remoteLibrary.ListStudioSessionsAsync().ConfigureAwait(true);
            // Library scripts are loaded in the background and not awaited, and only while they
            // are not yet marked loaded.
            if (!_libraryScriptsLoaded)
            {
                _ = LoadLibraryLiveScriptsAsync();
            }

            // MySessions is cleared only when the server returns at least one session, so an empty
            // response keeps the seeded cards.
            if (remoteSessions.Count > 0)
            {
                // Ids are matched case-insensitively. Two Ids that differ only in case make
                // ToDictionary throw, and the catch below absorbs that before MySessions is
                // cleared.
                var indexByStableKey = SessionThumbnailStore.LoadIndex().ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
                MySessions.Clear();
                foreach (var item in remoteSessions)
                {
                    // Catalog-edit sessions, and template-derived sessions when the user is a
                    // template catalog editor, are not shown. A deletion request is started for
                    // each without awaiting it.
                    if (string.Equals(item.Status, "catalog_edit", StringComparison.OrdinalIgnoreCase) ||
                        (IsTemplateCatalogEditor && !string.IsNullOrWhiteSpace(item.SourceTemplateId)))
                    {
                        _ = _remoteLibrary.DeleteStudioSessionAsync(item.Id);
                        continue;
                    }

                    // Prefers the last-opened time and falls back to the update time. Both are
                    // shown in local time with the current culture's short date and time ("g").
                    var timeLabel = item.LastOpenedUtc?.ToLocalTime().ToString("g")
                                    ?? item.UpdatedUtc.ToLocalTime().ToString("g");
                    var vm = new HomeSessionCardVm(item.Id, item.Title, timeLabel, false, item.IsPortrait)
                    {
                        LastLiveLabel = string.IsNullOrWhiteSpace(timeLabel) ? "—" : timeLabel
                    };
                    vm.ApplyLiveHistory(item.LivePlatforms, item.LastLiveUtc);
                    vm.ApplyLiveStats(item.LiveCount, item.LiveSeconds, item.CommentCount, item.AiReplyCount);
                    vm.LiveScriptName = item.LiveScriptName ?? "";
                    vm.LiveScriptId = item.LiveScriptId;
                    ApplySessionScriptKind(vm);
                    vm.UpdatedUtc = item.UpdatedUtc;
                    vm.LastOpenedUtc = item.LastOpenedUtc;
                    // String hash codes are randomized per process on modern .NET, so a session
                    // keeps the same colour within a run but may get a different one after a
                    // restart.
                    vm.AccentHex = accents[Math.Abs(item.Id.GetHashCode()) % accents.Length];
                    // Uses the index record's thumbnail path if that file exists. Otherwise it
                    // uses the conventional path for the Id, and loads it only if that file is
                    // present.
                    var localThumb = indexByStableKey.TryGetValue(item.Id, out var rec) && !string.IsNullOrWhiteSpace(rec.ThumbnailPath) && File.Exists(rec.ThumbnailPath)
                        ? rec.ThumbnailPath
                        : SessionThumbnailStore.ThumbPathFor(item.Id);
                    if (File.Exists(localThumb))
                    {
                        var thumbSource = SessionThumbnailStore.LoadForUi(localThumb, maxWidth: 360);
                        if (thumbSource is not null)
                        {
                            vm.SetThumbnail(localThumb, thumbSource);
                        }
                    }

                    MySessions.Add(vm);
                }

                PersistHomeSessionCards();
            }
        }
        catch
        {
            /* keep seed cards */
        }

        try
        {
            var remoteTemplates = await _remoteLibrary.ListSessionTemplatesAsync().ConfigureAwait(true);
            if (remoteTemplates.Count > 0)
            {
                DiscoverTemplates.Clear();
                var colorIdx = 0;
                foreach (var item in remoteTemplates)
                {
                    // Anything other than "16:9", including null or "9:16", is treated as
                    // portrait.
                    var isPortrait = !string.Equals(item.Aspect, "16:9", StringComparison.OrdinalIgnoreCase);
                    var vm = new HomeSessionCardVm(item.Id, item.Name, item.Industry ?? "", true, isPortrait)
                    {
                        Industry = item.Industry ?? "",
                        PosterContentPath = item.PosterContentPath,
                        UsageCount = item.UsageCount,
                        UsageLabel = string.Format(CultureInfo.CurrentCulture, usageFmt, item.UsageCount),
                        TemplateDescription = item.Description ?? "",
                        AccentHex = accents[colorIdx % accents.Length],
                        IsTrending = item.UsageCount >= 50
                    };
                    DiscoverTemplates.Add(vm);
                    colorIdx++;
                }

                EnsureAddTemplateSlot();
                RefreshTemplateActionLabels();
                // Posters are fetched after the list is complete and are not awaited, so cards
                // appear first and their images fill in later.
                _ = HydrateTemplatePostersAsync();
            }
            else if (IsTemplateCatalogEditor)
            {
                EnsureAddTemplateSlot();
                RefreshTemplateActionLabels();
            }
        }
        catch
        {
            /* keep seed cards */
        }

        try
        {
            var remoteAvatars = await _remoteLibrary.ListAiAvatarsAsync().ConfigureAwait(true);
            if (remoteAvatars.Count > 0)
            {
                HomeAvatarSamples.Clear();
                var avatarColorIdx = 0;
                // Sorting descending on a bool puts private avatars first. OrderBy is stable, so
                // the server's order is kept within each group.
                foreach (var item in remoteAvatars.OrderByDescending(a => a.IsPrivate))
                {
                    var gender = (item.GenderTag ?? "").Trim();
                    var age = (item.AgeTag ?? "").Trim();
                    var ind = (item.Industry ?? "").Trim();
                    // Joins the non-blank gender and age with " · ", e.g. "Female" and "" give
                    // "Female". If both are blank, the industry is used.
                    var meta = string.Join(" · ", new[] { gender, age }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (string.IsNullOrWhiteSpace(meta))
                    {
                        meta = ind;
                    }
                    var emoji = InitialsFromName(item.Name);
                    HomeAvatarSamples.Add(new HomeAvatarSampleVm(
                        item.Id,
                        item.Name,
                        meta,
                        emoji,
                        accents[avatarColorIdx % accents.Length],
                        false,
                        gender,
                        age,
                        ind,
                        item.PosterContentPath,
                        item.IsPrivate,
                        item.IsPrivate || IsAvatarCatalogEditor,
                        item.Mode == AvatarModeLipsync));
                    avatarColorIdx++;
                }

                _ = HydrateAvatarPostersAsync();
            }
        }
        catch (Exception ex)
        {
            // An earlier error message is kept, so this one is recorded only when LastError is
            // empty.
            if (string.IsNullOrWhiteSpace(LastError))
            {
                LastError = "Không tải được kho avatar: " + ex.Message;
            }
        }

        await LoadHomeVoicesAsync().ConfigureAwait(true);

        // The catalog config is fetched only once per load flag. It fills the industry and
        // age-range names that the rebuilds below read.
        await EnsureStudioAppConfigAsync().ConfigureAwait(true);

        // These rebuilds run after every collection has been replaced, so the filter options
        // reflect the new avatars, templates and catalog names.
        EnsureAddAvatarSlot();
        RebuildAvatarFilterOptions();
        RefreshVisibleExploreAvatars();
        RebuildTemplateIndustryFilterOptions();
        RebuildTemplateAspectFilterOptions();
        RefreshVisibleTemplates();
        if (MySessions.Count > 0 && SelectedSession is null)
        {
            SelectedSession = MySessions[0];
            MySessions[0].IsSelected = true;
        }

        RefreshHomeStats();
    }

    /// <summary>
    /// Iterates a snapshot, because the awaits inside the loop give other code time to change
    /// DiscoverTemplates. Cards that are add slots, already have a thumbnail, or have no
    /// extractable asset id are skipped. Each poster is evicted and downloaded under a new name, so
    /// a cached file is never reused. A failure on one card leaves its fallback and moves on to the
    /// next.
    /// </summary>
    private async Task HydrateTemplatePostersAsync()
    {
        if (!_remoteLibrary.IsConfigured)
        {
            return;
        }

        foreach (var card in DiscoverTemplates.ToList())
        {
            if (card.IsAddTemplateSlot || card.HasThumbnail)
            {
                continue;
            }

            var contentPath = card.PosterContentPath;
            if (string.IsNullOrWhiteSpace(contentPath))
            {
                continue;
            }

            var assetId = ExtractCatalogAssetId(contentPath);
            if (string.IsNullOrWhiteSpace(assetId))
            {
                continue;
            }

            try
            {
                _catalogCache.EvictAsset(assetId);
                // UtcNow ticks in hex give a different file name on each run, e.g. "poster-8dc…".
                var stamp = DateTime.UtcNow.Ticks.ToString("x", CultureInfo.InvariantCulture);
                var dest = await _catalogCache.EnsureDownloadedAsync(
                    assetId,
                    $"poster-{stamp}",
                    0,
                    async (path, ct) => await _remoteLibrary.DownloadCatalogContentAsync(assetId, path, ct).ConfigureAwait(false),
                    default,
                    ".jpg").ConfigureAwait(true);
                if (!File.Exists(dest))
                {
                    continue;
                }

                var stream = SessionThumbnailStore.LoadForUi(dest, maxWidth: 360);
                if (stream is not null)
                {
                    card.SetThumbnail(dest, stream);
                }
            }
            catch
            {
                /* keep fallback poster */
            }
        }
    }

    /// <summary>
    /// Works like the template hydrator, but there is no eviction and the file name is fixed per
    /// asset id. A poster already in the cache is reused instead of being downloaded again.
    /// </summary>
    private async Task HydrateAvatarPostersAsync()
    {
        if (!_remoteLibrary.IsConfigured)
        {
            return;
        }

        foreach (var card in HomeAvatarSamples.ToList())
        {
            if (card.IsAddSlot || card.HasThumbnail)
            {
                continue;
            }

            var contentPath = card.PosterContentPath;
            if (string.IsNullOrWhiteSpace(contentPath))
            {
                continue;
            }

            var assetId = ExtractCatalogAssetId(contentPath);
            if (string.IsNullOrWhiteSpace(assetId))
            {
                continue;
            }

            try
            {
                var dest = await _catalogCache.EnsureDownloadedAsync(
                    assetId,
                    $"avatar-poster-{assetId}",
                    0,
                    async (path, ct) => await _remoteLibrary.DownloadCatalogContentAsync(assetId, path, ct).ConfigureAwait(false),
                    default,
                    ".jpg").ConfigureAwait(true);

                // Checks for a blank result before File.Exists, so an empty destination skips the
                // card instead of being probed on disk.
                if (string.IsNullOrWhiteSpace(dest) || !File.Exists(dest))
                {
                    continue;
                }

                var stream = SessionThumbnailStore.LoadForUi(dest, maxWidth: 360);
                if (stream is not null)
                {
                    card.SetThumbnail(stream, dest);
                }
            }
            catch
            {
                /* keep fallback emoji poster */
            }
        }
    }

    /// <summary>
    /// Returns the path segment right after "/catalog/assets/", matched case-insensitively. For
    /// example, "/v1/catalog/assets/abc123/content" gives "abc123". A path ending in
    /// "/catalog/assets/abc123/" gives "abc123" through TrimEnd. A path without the marker gives
    /// null, and a path ending at the marker gives "", which callers treat as having no id.
    /// </summary>
    private static string? ExtractCatalogAssetId(string? contentPath)
    {
        if (string.IsNullOrWhiteSpace(contentPath))
        {
            return null;
        }

        const string marker = "/catalog/assets/";
        var idx = contentPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return null;
        }

        var tail = contentPath[(idx + marker.Length)..];
        var slash = tail.IndexOf('/');
        return slash > 0 ? tail[..slash] : tail.TrimEnd('/');
    }

    /// <summary>
    /// Builds display initials from a name. "ana maria lopez" gives "AL", "bob" gives "B", and a
    /// blank name gives "?".
    /// </summary>
    private static string InitialsFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2)
        {
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
        }

        // parts has at least one entry here, because a name that is not whitespace leaves a
        // non-empty token after trimming.
        return char.ToUpperInvariant(parts[0][0]).ToString();
    }

    /// <summary>
    /// Turns GuideBody into at most three numbered steps. A leading single digit followed by '.' or
    /// ')' is stripped, so "1. Open app" becomes "Open app". "10. x" is kept as is, because its
    /// second character is '0'. Steps are renumbered by position, and if no usable line remains,
    /// three built-in steps are used.
    /// </summary>
    private void RebuildGuideSteps()
    {
        HomeGuideSteps.Clear();
        var lines = (GuideBody ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var i = 1;
        foreach (var raw in lines)
        {
            var t = raw.Trim();
            if (t.Length >= 2 && char.IsDigit(t[0]) && (t[1] == '.' || t[1] == ')'))
            {
                t = t[2..].Trim();
            }

            if (string.IsNullOrWhiteSpace(t))
            {
                continue;
            }

            HomeGuideSteps.Add(new HomeGuideStepVm(i++, t));
            // i is incremented after each add, so the loop stops once the third step is added.
            if (i > 3)
            {
                break;
            }
        }

        if (HomeGuideSteps.Count == 0)
        {
            HomeGuideSteps.Add(new HomeGuideStepVm(1, "Tạo một phiên"));
            HomeGuideSteps.Add(new HomeGuideStepVm(2, "Thêm avatar + trang trí"));
            HomeGuideSteps.Add(new HomeGuideStepVm(3, "Go Live khi sẵn sàng"));
        }
    }

    /// <summary>
    /// Rebuilds the options so their labels follow the current localization. The previous
    /// selection's value is kept, and it falls back to All when nothing was selected.
    /// </summary>
    private void RebuildTemplateAspectFilterOptions()
    {
        var keep = SelectedTemplateAspectFilter?.Value ?? HomeAspectFilter.All;
        TemplateAspectFilterOptions.Clear();
        TemplateAspectFilterOptions.Add(new HomeAspectFilterOption(HomeAspectFilter.All, _localizer["Home_AspectAll"]));
        TemplateAspectFilterOptions.Add(new HomeAspectFilterOption(HomeAspectFilter.Landscape, _localizer["Home_AspectLandscape"]));
        TemplateAspectFilterOptions.Add(new HomeAspectFilterOption(HomeAspectFilter.Portrait, _localizer["Home_AspectPortrait"]));
        SelectedTemplateAspectFilter = TemplateAspectFilterOptions.FirstOrDefault(o => o.Value == keep)
                                       ?? TemplateAspectFilterOptions.FirstOrDefault();
    }

    /// <summary>
    /// Fills the fallback age ranges only when the catalog list is empty, so names that were loaded
    /// are never mixed with fallbacks.
    /// </summary>
    private void ApplyFallbackAvatarAgeRanges()
    {
        if (CatalogAvatarAgeRangeNames.Count > 0)
        {
            return;
        }

        foreach (var name in FallbackAvatarAgeRanges)
        {
            CatalogAvatarAgeRangeNames.Add(name);
        }
    }

    /// <summary>
    /// Loads industry and age-range names once. The loaded flag is not set in the unconfigured
    /// branch, so a call after sign-in still reaches the server. Empty results and failures both
    /// fall back to built-in lists.
    /// </summary>
    private async Task EnsureStudioAppConfigAsync()
    {
        if (_studioAppConfigLoaded)
        {
            return;
        }

        if (!_remoteLibrary.IsConfigured)
        {
            if (CatalogIndustryNames.Count == 0)
            {
                foreach (var fallback in FallbackSessionIndustries)
                {
                    CatalogIndustryNames.Add(fallback);
                }

                RebuildTemplateIndustryFilterOptions();
            }

            ApplyFallbackAvatarAgeRanges();
            RebuildAvatarFilterOptions();
            return;
        }

        try
        {
            var industries = await _remoteLibrary.ListCatalogIndustriesAsync().ConfigureAwait(true);
            // The list is cleared only after the fetch succeeds. Rows are sorted by SortOrder and
            // then Name; blank names are skipped and the rest are trimmed.
            CatalogIndustryNames.Clear();
            if (industries.Count > 0)
            {
                foreach (var row in industries.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
                {
                    if (!string.IsNullOrWhiteSpace(row.Name))
                    {
                        CatalogIndustryNames.Add(row.Name.Trim());
                    }
                }
            }
            else
            {
                foreach (var fallback in FallbackSessionIndustries)
                {
                    CatalogIndustryNames.Add(fallback);
                }
            }

            var ageRanges = await _remoteLibrary.ListCatalogAvatarAgeRangesAsync().ConfigureAwait(true);
            CatalogAvatarAgeRangeNames.Clear();
            if (ageRanges.Count > 0)
            {
                foreach (var row in ageRanges.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
                {
                    if (!string.IsNullOrWhiteSpace(row.Name))
                    {
                        CatalogAvatarAgeRangeNames.Add(row.Name.Trim());
                    }
                }
            }
            else
            {
                ApplyFallbackAvatarAgeRanges();
            }
        }
        catch
        {
            // After a failure, fallbacks are added only to lists that are empty. The flag is still
            // set below, so this method does not retry while it stays set.
            if (CatalogIndustryNames.Count == 0)
            {
                foreach (var fallback in FallbackSessionIndustries)
                {
                    CatalogIndustryNames.Add(fallback);
                }
            }

            ApplyFallbackAvatarAgeRanges();
        }

        _studioAppConfigLoaded = true;
        RebuildTemplateIndustryFilterOptions();
        RebuildAvatarFilterOptions();
    }

    /// <summary>
    /// Gender options come from the avatars, deduplicated and sorted case-insensitively. Age
    /// options list the catalog ranges first, then any avatar age tags not already present. Each
    /// list starts with an "all" option whose value is null.
    /// </summary>
    private void RebuildAvatarFilterOptions()
    {
        var keepGender = SelectedAvatarGenderFilter?.Value;
        var keepAge = SelectedAvatarAgeFilter?.Value;

        AvatarGenderFilterOptions.Clear();
        AvatarGenderFilterOptions.Add(new HomeAvatarFilterOption(null, "Tất cả giới tính"));
        foreach (var gender in HomeAvatarSamples
                     .Where(a => !a.IsAddSlot && !string.IsNullOrWhiteSpace(a.Gender))
                     .Select(a => a.Gender.Trim())
                     .Distinct(StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            AvatarGenderFilterOptions.Add(new HomeAvatarFilterOption(gender, gender));
        }

        AvatarAgeFilterOptions.Clear();
        AvatarAgeFilterOptions.Add(new HomeAvatarFilterOption(null, "Tất cả độ tuổi"));
        // The catalog age list is made non-empty before it is copied, so the filter always offers
        // at least the fallback ranges.
        ApplyFallbackAvatarAgeRanges();
        foreach (var ageRange in CatalogAvatarAgeRangeNames)
        {
            AvatarAgeFilterOptions.Add(new HomeAvatarFilterOption(ageRange, ageRange));
        }

        foreach (var age in HomeAvatarSamples
                     .Where(a => !a.IsAddSlot && !string.IsNullOrWhiteSpace(a.AgeTag))
                     .Select(a => a.AgeTag.Trim())
                     .Distinct(StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            // A tag such as "adult" is skipped when "Adult" is already an option, which avoids
            // case-only duplicates.
            if (AvatarAgeFilterOptions.Any(o => string.Equals(o.Value, age, StringComparison.CurrentCultureIgnoreCase)))
            {
                continue;
            }

            AvatarAgeFilterOptions.Add(new HomeAvatarFilterOption(age, age));
        }

        // Restoring the selection uses an ordinal comparison. A kept null matches the "all"
        // option, but a value whose case changed on reload no longer matches, and the selection
        // falls back to the first option.
        SelectedAvatarGenderFilter = AvatarGenderFilterOptions.FirstOrDefault(o => string.Equals(o.Value, keepGender, StringComparison.Ordinal))
                                      ?? AvatarGenderFilterOptions.FirstOrDefault();
        SelectedAvatarAgeFilter = AvatarAgeFilterOptions.FirstOrDefault(o => string.Equals(o.Value, keepAge, StringComparison.Ordinal))
                                   ?? AvatarAgeFilterOptions.FirstOrDefault();
    }

    /// <summary>
    /// Shows avatars that are not add slots and not private, that match the library search, and
    /// that pass both filters. A blank filter value means no restriction. Gender is compared
    /// case-insensitively; age uses AvatarAgeMatches.
    /// </summary>
    private void RefreshVisibleExploreAvatars()
    {
        VisibleExploreAvatars.Clear();
        var genderFilter = SelectedAvatarGenderFilter?.Value;
        var ageFilter = SelectedAvatarAgeFilter?.Value;

        foreach (var avatar in HomeAvatarSamples)
        {
            if (avatar.IsAddSlot || avatar.IsPrivate)
            {
                continue;
            }

            if (!LibraryMatches(avatar.Name))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(genderFilter)
                && !string.Equals(avatar.Gender, genderFilter, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(ageFilter) && !AvatarAgeMatches(avatar.AgeTag, ageFilter))
            {
                continue;
            }

            VisibleExploreAvatars.Add(avatar);
        }

        NotifyExploreAvatarLoadingUi();
    }
}
