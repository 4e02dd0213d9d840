using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// The three edit-lock members have default bodies, so implementations compile without them.
/// Without an override, AcquireSessionEditLockAsync always yields null, and callers must handle a
/// null lock.
/// </summary>
public interface IRemoteLibraryClient
{
    /// <summary>
    /// Check this before calling members that reach the remote library.
    /// </summary>
    bool IsConfigured { get; }
    Uri BaseUri { get; }
    string WorkspaceId { get; }

    /// <summary>
    /// deviceId may be omitted, so callers without a device identity can still configure the
    /// client.
    /// </summary>
    void Configure(Uri baseUri, string workspaceId, string? deviceId = null);

    /// <summary>
    /// Sets per-client identity that later calls may carry. Set it after Configure, not before.
    /// </summary>
    void SetEditorEmail(string email);

    /// <summary>
    /// Takes only the token string. Refreshing it means calling this again with the new value.
    /// </summary>
    void SetAccessToken(string accessToken);

    /// <summary>
    /// Personal library upload, returning a library asset. Catalog-bank files go through
    /// UploadCatalogAssetAsync, which returns a different record.
    /// </summary>
    Task<RemoteLibraryAsset> UploadAsync(
        string kind,
        string displayName,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>Content-bank upload: avatar-backing videos and studio-owned assets.</summary>
    Task<RemoteCatalogAsset> UploadCatalogAssetAsync(
        string kind,
        string displayName,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null kind means no kind filter.
    /// </summary>
    Task<IReadOnlyList<RemoteLibraryAsset>> ListAsync(
        string? kind = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Storage status of the configured workspace's library.
    /// </summary>
    Task<RemoteLibraryStorageStatus> GetStorageAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// assetId is a library asset id. Catalog and system catalog ids have their own download
    /// methods below.
    /// </summary>
    Task DownloadContentAsync(
        string assetId,
        string destinationPath,
        CancellationToken cancellationToken = default);

    /// <summary>Stream a catalog-bank asset's bytes (scene backings, studio assets) to disk.</summary>
    Task DownloadCatalogContentAsync(
        string assetId,
        string destinationPath,
        CancellationToken cancellationToken = default);

    /// <summary>List studio-admin–managed runtime catalog media (avatar library, backgrounds, stickers).</summary>
    Task<IReadOnlyList<RemoteSystemCatalogMedia>> ListSystemCatalogMediaAsync(
        string? kind = null,
        CancellationToken cancellationToken = default);

    /// <summary>Download the original bytes for a system catalog media row (spec §6.9).</summary>
    Task DownloadSystemCatalogMediaAsync(
        string assetId,
        string destinationPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a library asset only. Sessions, avatars and scripts each have their own delete.
    /// </summary>
    Task DeleteAsync(string assetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// sessionId defaults to "default", so calls that omit it all read the same session. Null means
    /// no document exists yet.
    /// </summary>
    Task<RemoteStudioSessionDocument?> GetStudioSessionAsync(
        string sessionId = "default",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Omitting sessionId writes to the "default" session, which can overwrite it when another id
    /// was meant.
    /// </summary>
    Task PutStudioSessionAsync(
        RemoteStudioSessionDocument sessionDocument,
        string sessionId = "default",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uses the same "default" session id as Get/PutStudioSessionAsync. Pass the same id to all
    /// three so they address one session.
    /// </summary>
    Task<RemoteHydrateManifest> GetHydrateManifestAsync(
        string sessionId = "default",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// List the Studio office's sessions for the Library Hub — every active
    /// session the office owns, across every device. Backs the session list, the
    /// "Recently opened" strip and the search.
    /// </summary>
    Task<IReadOnlyList<RemoteStudioSessionListItem>> ListStudioSessionsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create an empty Studio session owned by the configured workspace's Studio
    /// user — the Library Hub's "create a session" action (spec §12). The backend
    /// stamps ownership from the caller's credentials. <paramref name="catalogEditScratch"/>
    /// must be true when opening a template from catalog curation (spec 6.9) so the row
    /// is filtered out of the office-wide session list; it is false for normal creates.
    /// </summary>
    Task<RemoteStudioSessionListItem> CreateStudioSessionAsync(
        string? title = null,
        bool isPortrait = true,
        bool catalogEditScratch = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Copy a published template into a new session (spec §12.3) — the Library Hub's
    /// "use this template" action. The session inherits the template's composition.
    /// <paramref name="catalogEditScratch"/> should be true together with the server's
    /// <c>allowDraft</c> preview mode when curating the template from the Hub.
    /// </summary>
    Task<RemoteStudioSessionListItem> ForkSessionFromTemplateAsync(
        string templateId,
        string? title = null,
        bool catalogEditScratch = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a Studio session (spec §6.10 lifecycle). Clears its editor state
    /// (hydrate manifest, saves, command log) on the backend and on every device
    /// — the client's equivalent is the Hub's "delete session" action. Returns
    /// true once the server reports the delete, false when the session was
    /// already not there (treated as success for UI cleanup).
    /// </summary>
    Task<bool> DeleteStudioSessionAsync(string sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the updated list item, so the caller can refresh its row from the result instead of
    /// reloading the list.
    /// </summary>
    Task<RemoteStudioSessionListItem> RenameStudioSessionAsync(
        string sessionId,
        string title,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// platform is a free string. A null result must be handled by the caller.
    /// </summary>
    Task<RemoteStudioSessionListItem?> MarkStudioSessionLiveAsync(
        string sessionId,
        string platform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// durationSeconds is in seconds, while durations elsewhere in this contract are milliseconds.
    /// For a 2-minute stream, pass 120, not 120000.
    /// </summary>
    Task<RemoteStudioSessionListItem?> EndStudioSessionLiveAsync(
        string sessionId,
        long durationSeconds,
        long comments,
        long aiReplies,
        CancellationToken cancellationToken = default);

    /// <summary>List composition templates for the Hub's Session Templates tab (spec §6.9, §12.3). <paramref name="aspect"/> is "portrait" or "landscape" to filter.</summary>
    Task<IReadOnlyList<RemoteSessionTemplateListItem>> ListSessionTemplatesAsync(
        string? aspect = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create and update share one request type. For create, the fields the update path leaves
    /// unset must be filled in by the caller.
    /// </summary>
    Task<RemoteUpsertSessionTemplateResult> CreateSessionTemplateAsync(
        RemoteUpsertSessionTemplateRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Update metadata only; pass null or unset fields to leave them unchanged.</summary>
    Task<RemoteUpsertSessionTemplateResult> UpdateSessionTemplateAsync(
        string templateId,
        RemoteUpsertSessionTemplateRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Upload or replace the poster image for a session template (spec §6.9). Raw image bytes.</summary>
    Task<RemoteUpsertSessionTemplateResult> UploadSessionTemplatePosterAsync(
        string templateId,
        string posterFilePath,
        CancellationToken cancellationToken = default);

    /// <summary>List the AI Avatar catalog (spec §6.9). <paramref name="aspect"/> filters to "portrait" or "landscape"; the result is also scoped to the office's industries.</summary>
    Task<IReadOnlyList<RemoteAiAvatarListItem>> ListAiAvatarsAsync(
        string? aspect = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null result: the caller gets no avatar detail for this id.
    /// </summary>
    Task<RemoteAiAvatarDetail?> GetAiAvatarAsync(
        string avatarId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Bindings are listed by avatar id but upserted by clip id (see UpsertAvatarClipBindingAsync).
    /// </summary>
    Task<IReadOnlyList<RemoteAvatarClipBinding>> ListAvatarClipBindingsAsync(
        string avatarId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by clipId. Calling again for the same clip goes through this one upsert rather than a
    /// separate create.
    /// </summary>
    Task<RemoteAvatarClipBinding?> UpsertAvatarClipBindingAsync(
        string clipId,
        RemoteUpsertAvatarClipBinding binding,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null result: no script is returned for this avatar. SaveAvatarScriptAsync never returns
    /// null, so it is the way to get a script back.
    /// </summary>
    Task<RemoteAvatarScript?> GetAvatarScriptAsync(
        string avatarId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned script is non-nullable. Use it as the saved state after the call.
    /// </summary>
    Task<RemoteAvatarScript> SaveAvatarScriptAsync(
        string avatarId,
        RemoteSaveAvatarScript script,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// source and voiceCode are free strings. durationMs may be null, which passes no duration.
    /// </summary>
    Task<RemoteAvatarScriptLine?> UploadAvatarScriptAudioAsync(
        string avatarId,
        string lineId,
        string audioFilePath,
        string source,
        string voiceCode,
        long? durationMs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// lineId must name a line of this avatar's script. The same line id on a Live Script uses
    /// DownloadLiveScriptAudioAsync.
    /// </summary>
    Task DownloadAvatarScriptAudioAsync(
        string avatarId,
        string lineId,
        string destinationPath,
        CancellationToken cancellationToken = default);

    // ---- Live Script Library (spec §6.16) ----

    Task<IReadOnlyList<RemoteLiveScriptListItem>> ListLiveScriptsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Live scripts are keyed by Guid, unlike the string ids used for sessions and avatars.
    /// </summary>
    Task<RemoteLiveScript?> GetLiveScriptAsync(
        Guid scriptId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// mode is a free string. avatarId may be null, which creates a script with no avatar.
    /// </summary>
    Task<RemoteLiveScript?> CreateLiveScriptAsync(
        string name,
        string mode,
        string? avatarId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null result must be handled by the caller even after a save.
    /// </summary>
    Task<RemoteLiveScript?> SaveLiveScriptAsync(
        Guid scriptId,
        RemoteSaveLiveScript script,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns no result, so callers cannot tell a deleted script from one already gone.
    /// </summary>
    Task DeleteLiveScriptAsync(Guid scriptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null name leaves naming of the copy to the implementation.
    /// </summary>
    Task<RemoteLiveScript?> DuplicateLiveScriptAsync(
        Guid scriptId,
        string? name = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the clip created from the upload, or null.
    /// </summary>
    Task<RemoteLiveScriptClip?> UploadLiveScriptVideoAsync(
        Guid scriptId,
        string videoFilePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same parameter shape as UploadAvatarScriptAudioAsync, but the line belongs to a Live Script
    /// keyed by Guid.
    /// </summary>
    Task<RemoteAvatarScriptLine?> UploadLiveScriptAudioAsync(
        Guid scriptId,
        string lineId,
        string audioFilePath,
        string source,
        string voiceCode,
        long? durationMs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the line's audio to destinationPath.
    /// </summary>
    Task DownloadLiveScriptAudioAsync(
        Guid scriptId,
        string lineId,
        string destinationPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// "Edit in Studio" for Live Script mode (spec §6.16.6): materialize a new session from
    /// the script's backgrounds and live layout. Avatar clip placements are <em>not</em>
    /// materialized — Live mode never uses them.
    /// </summary>
    Task<RemoteStudioSessionListItem?> CreateSessionFromLiveScriptAsync(
        Guid scriptId,
        string title,
        bool isPortrait,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Switch the session to play another Live Script (new session document stamped with it).
    /// Read-modify-write of the session document: clips flagged
    /// <c>livePlaceholder</c> (the previous script's clips) are replaced by the new
    /// script's, while user-added clips are preserved.
    /// </summary>
    Task<RemoteStudioSessionListItem?> SetSessionLiveScriptAsync(
        string sessionId,
        Guid scriptId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The script's materialized session, creating it when missing — how Live flows
    /// always download the same one dedicated session per script (idempotent;
    /// 404 = workspace not opted in).
    /// </summary>
    Task<Guid?> EnsureSessionLiveScriptAsync(
        string sessionId,
        CancellationToken cancellationToken = default);

    // ---- AI Avatar catalog CRUD (spec §6.9, library.v1 §7.15+) ----

    /// <summary>Patch one avatar clip's spoken transcript; null/empty clears it. Raw camelCase body.</summary>
    Task<bool> UpdateAvatarClipTranscriptAsync(
        string avatarId,
        string clipId,
        string? transcript,
        CancellationToken cancellationToken = default);

    /// <summary>Reorder an avatar's clips; only ids present are repositioned.</summary>
    Task ReorderAiAvatarClipsAsync(
        string avatarId,
        IReadOnlyList<string> clipIds,
        CancellationToken cancellationToken = default);

    /// <summary>Auto-transcribe one clip's video server-side; echoes the saved text.</summary>
    Task<RemoteAvatarClipTranscript?> TranscribeAvatarClipAsync(
        string avatarId,
        string clipId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create and update share RemoteUpsertAiAvatarRequest and return the same result type.
    /// </summary>
    Task<RemoteUpsertAiAvatarResult> CreateAiAvatarAsync(
        RemoteUpsertAiAvatarRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Identified by avatarId. The request body carries the fields to change.
    /// </summary>
    Task<RemoteUpsertAiAvatarResult> UpdateAiAvatarAsync(
        string avatarId,
        RemoteUpsertAiAvatarRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The bool result tells success apart from failure without throwing.
    /// </summary>
    Task<bool> DeleteAiAvatarAsync(
        string avatarId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes one clip, while DeleteAiAvatarAsync removes the whole avatar.
    /// </summary>
    Task<bool> DeleteAiAvatarClipAsync(
        string avatarId,
        string clipId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a file path. The implementation reads the poster bytes from disk.
    /// </summary>
    Task<RemoteUpsertAiAvatarResult> UploadAiAvatarPosterAsync(
        string avatarId,
        string posterFilePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the video of one named clip. UploadAiAvatarVideoAsync chooses the clip itself.
    /// </summary>
    Task<bool> ReplaceAiAvatarClipVideoAsync(
        string avatarId,
        string clipId,
        string videoFilePath,
        CancellationToken cancellationToken = default);

    /// <summary>Attach a new or existing avatar-backing <em>video</em> to an AI Avatar.
    /// The client must <strong>not</strong> re-encode, re-frame, or strip metadata.
    /// Pass <paramref name="replaceExisting"/> = false to append an additional
    /// clip instead of replacing the first.</summary>
    Task<RemoteUpsertAiAvatarResult> UploadAiAvatarVideoAsync(
        string avatarId,
        string videoFilePath,
        CancellationToken cancellationToken = default,
        bool replaceExisting = true);

    // ---- Catalog voice / industry choice lists (library.v1 §7.14) ----

    /// <summary>
    /// Voice picker choice list for the office's configured provider profiles.
    /// </summary>
    Task<IReadOnlyList<RemoteCatalogVoiceListItem>> ListCatalogVoicesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Industry choice list (ids for the catalog form's multi-select).</summary>
    Task<IReadOnlyList<RemoteCatalogIndustryListItem>> ListCatalogIndustriesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Hub <c>avatarAgeRange</c> choice list (single-select on admin AI Avatar forms).</summary>
    Task<IReadOnlyList<RemoteCatalogAvatarAgeRangeListItem>> ListCatalogAvatarAgeRangesAsync(
        CancellationToken cancellationToken = default);

    // ---- Session edit lock (spec 6.17) ----
    //
    // Optional endpoints. The defaults below are no-ops; implementations
    // override these methods when the active client talks to a hub that
    // exposes the lock endpoints.

    /// <summary>Acquire (or refresh) the edit lock for a session.</summary>
    async Task<RemoteSessionEditLock?> AcquireSessionEditLockAsync(
        string sessionId,
        bool force = false,
        CancellationToken cancellationToken = default)
        => await Task.FromResult<RemoteSessionEditLock?>(null);

    /// <summary>Release the edit lock for a session. Best-effort.</summary>
    async Task ReleaseSessionEditLockAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
        => await Task.CompletedTask;

    /// <summary>Stamp the session as read-only-opened (no edit intent).</summary>
    async Task TouchStudioSessionOpenedAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
        => await Task.CompletedTask;
}
