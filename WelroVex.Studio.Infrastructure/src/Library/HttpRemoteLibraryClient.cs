/*
 * Wraps the backend's HTTP API for the desktop client: library and catalog uploads and downloads,
 * studio sessions, session templates, AI avatars with their clips, scripts and audio, live
 * scripts, catalog lookups and session edit locks. Configure must run first to set the base URI.
 * Until then most methods either return an empty or null result or throw from EnsureConfigured.
 * Every call builds a fresh HttpClient through CreateHttp, which copies in the current workspace,
 * device, editor email and bearer token, so the setters affect only later requests. Depending on
 * the method, a failure comes back as a thrown exception, as a null, empty or false result, or as
 * a typed limit exception read from a 409 or 413 body. The live-script calls all go through
 * SendLiveScriptAsync, which shares one error path through SessionLimitFrom, ReadError and
 * LiveScriptError.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.Infrastructure.Library;

/// <summary>
/// Talks to WelroVex.Studio.Api (.NET): multipart uploads of desktop media files.
/// Workspace + device headers are sent with every request, plus a bearer token when set.
/// </summary>
public sealed class HttpRemoteLibraryClient : IRemoteLibraryClient
{
    /// <summary>
    /// Web defaults give camelCase property names, case-insensitive matching when reading, and
    /// numbers accepted from JSON strings. This one static instance is shared by every serialize
    /// and deserialize call in the class, so changing it changes the wire format of all of them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Null until Configure runs. IsConfigured and EnsureConfigured test only this field, so the
    /// workspace, email and token may already be set while the client still counts as unconfigured.
    /// </summary>
    private Uri? _baseUri;
    /// <summary>
    /// Sent as X-Workspace-Id on every request and also built into the workspace-scoped paths. It
    /// stays "default" unless Configure receives a non-blank value.
    /// </summary>
    private string _workspaceId = "default";
    /// <summary>
    /// Empty means no X-Device-Id header, because CreateHttp skips a blank value.
    /// </summary>
    private string _deviceId = "";
    /// <summary>
    /// Like the device id, this header is left off the request when blank.
    /// </summary>
    private string _editorEmail = "";
    // Sent as `Authorization: Bearer`.
    private string _accessToken = "";

    /// <summary>
    /// Reflects only whether a base URI has been set; it says nothing about whether the server is
    /// reachable or the token is valid.
    /// </summary>
    public bool IsConfigured => _baseUri != null;
    public Uri? BaseUri => _baseUri;
    /// <summary>
    /// Returns the normalized value, so a blank input to Configure reads back as "default".
    /// </summary>
    public string WorkspaceId => _workspaceId;

    /// <param name="baseUri">e.g. http://127.0.0.1:5080</param>
    public void Configure(Uri baseUri, string workspaceId, string? deviceId = null)
    {
        // New settings take effect on the next request only, because each call reads these fields
        // when CreateHttp builds its client. Requests already in flight keep the headers they were
        // built with.
        _baseUri = baseUri;
        // Blank or whitespace input falls back to "default"; otherwise the value is trimmed, e.g.
        // " 3f2a " becomes "3f2a". ListAvatarClipBindingsAsync needs a value that parses as a
        // GUID, so "default" gives it an empty list without a request.
        _workspaceId = string.IsNullOrWhiteSpace(workspaceId) ? "default" : workspaceId.Trim();
        // A null device id becomes an empty string, which CreateHttp reads as "send no X-Device-Id
        // header".
        _deviceId = deviceId?.Trim() ?? "";
    }

    /// <summary>Email người đăng nhập desktop — gửi kèm trong header X-Editor-Email.</summary>
    public void SetEditorEmail(string? email)
    {
        // Null or blank clears the header for later requests; CreateHttp sends X-Editor-Email only
        // for a non-blank value.
        _editorEmail = email?.Trim() ?? "";
    }

    /// <summary>
    /// Stores the trimmed bearer token for every later request. Null or whitespace removes the
    /// Authorization header from requests built afterwards.
    /// </summary>
    public void SetAccessToken(string? accessToken)
    {
        _accessToken = accessToken?.Trim() ?? "";
    }

    /// <summary>
    /// Uploads one local file to the library as a multipart form with file, kind and displayName
    /// parts, then deserializes the JSON response into the created asset. A 413 becomes
    /// InsufficientRemoteStorageException carrying the raw body. Any other non-success status
    /// becomes an InvalidOperationException with the status code and body. A literal JSON null body
    /// also throws.
    /// </summary>
    public async Task<RemoteLibraryAsset> UploadAsync(
        string kind,
        string displayName,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Checked before the file is opened, so an unconfigured client throws without touching the
        // disk.
        EnsureConfigured();
        // The file stream must stay open until the method returns, because StreamContent reads it
        // while PostAsync sends the request. A missing file throws here, before any request is
        // made.
        await using var fs = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        // The part's content type comes from the file extension only. For example, "clip.MOV" maps
        // to video/quicktime and an unlisted extension maps to application/octet-stream.
        file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
        // Only the file name, without its directory, is sent as the part's file name.
        content.Add(file, "file", Path.GetFileName(filePath));
        content.Add(new StringContent(kind), "kind");
        // displayName is always sent here, even when it is empty; the catalog upload leaves out a
        // blank one.
        content.Add(new StringContent(displayName), "displayName");

        using var http = CreateHttp();
        using var response = await http
            .PostAsync("/api/v1/library/assets", content, cancellationToken)
            .ConfigureAwait(false);
        // The body is read before any status check so that the error messages and the successful
        // deserialization use the same string.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // This check must come before the generic success test. Otherwise a storage-quota
        // rejection would surface as a plain InvalidOperationException and the caller could not
        // tell it apart from other failures.
        if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            throw new InsufficientRemoteStorageException(body);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Library upload failed: {(int)response.StatusCode} {body}");

        return JsonSerializer.Deserialize<RemoteLibraryAsset>(body, JsonOpts)
               ?? throw new InvalidOperationException("Library upload returned empty body.");
    }

    /// <summary>
    /// Uploads a file to the catalog instead of the library. The result is built by hand from a
    /// JsonDocument rather than by deserialization, so both current and older field names are
    /// accepted. Each optional field has its own fallback, and only a missing or blank id is
    /// treated as an error.
    /// </summary>
    public async Task<RemoteCatalogAsset> UploadCatalogAssetAsync(
        string kind,
        string displayName,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        await using var fs = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
        content.Add(file, "file", Path.GetFileName(filePath));
        content.Add(new StringContent(kind), "kind");
        // A blank displayName is left out entirely, so the server sees no displayName field at
        // all.
        if (!string.IsNullOrWhiteSpace(displayName))
            content.Add(new StringContent(displayName), "displayName");

        using var http = CreateHttp();
        using var response = await http
            .PostAsync("/api/v1/catalog/assets", content, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Catalog upload failed: {(int)response.StatusCode} {body}");

        // An empty or whitespace body is parsed as "{}". It then fails the id check below with a
        // clear message instead of a JSON parse error.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = document.RootElement;
        var id = root.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(id))
            throw new InvalidOperationException("Catalog upload returned empty id.");

        // contentSha256 wins over the older sha256 field. When neither exists, the hash ends up as
        // an empty string in the result.
        var sha256 = root.TryGetProperty("contentSha256", out var shaElement)
            ? shaElement.GetString()
            : root.TryGetProperty("sha256", out var legacyShaElement) ? legacyShaElement.GetString() : null;
        // mime wins over contentType, and application/octet-stream is used when neither is
        // present. If mime is present but JSON null, GetString yields null and the later ?? still
        // supplies application/octet-stream.
        var contentType = root.TryGetProperty("mime", out var mimeElement)
            ? mimeElement.GetString()
            : root.TryGetProperty("contentType", out var legacyTypeElement)
                ? legacyTypeElement.GetString()
                : "application/octet-stream";
        var storageKey = root.TryGetProperty("storageKey", out var keyElement) ? keyElement.GetString() : "";
        var contentPath = root.TryGetProperty("contentPath", out var pathElement) ? pathElement.GetString() : "";
        // Falls back to 0 when byteSize is missing, fractional or out of Int64 range; for example,
        // 12.5 gives 0.
        var size = root.TryGetProperty("byteSize", out var sizeElement) && sizeElement.TryGetInt64(out var sizeValue)
            ? sizeValue
            : 0;
        // durationMs stays null for a missing or JSON-null field, so an asset without a duration
        // keeps null rather than 0. The Null check must come first because TryGetInt64 throws on a
        // token that is not a number.
        long? durationMs = root.TryGetProperty("durationMs", out var durationElement)
                           && durationElement.ValueKind != JsonValueKind.Null
                           && durationElement.TryGetInt64(out var durationValue)
            ? durationValue
            : null;
        // The server's kind overrides the requested one when present, and a JSON-null kind falls
        // back to the requested kind through the ?? below. For example, request "image" with
        // response kind "sticker" gives "sticker".
        var resolvedKind = root.TryGetProperty("kind", out var kindElement)
            ? kindElement.GetString()
            : kind;
        // Worked case: a body of {"id":"a1","sha256":"ff","contentType":"image/png"} yields hash
        // "ff" from the legacy field, type image/png, size 0, duration null, and an empty storage
        // key and content path.
        return new RemoteCatalogAsset(
            id,
            resolvedKind ?? kind,
            sha256 ?? "",
            size,
            contentType ?? "application/octet-stream",
            storageKey ?? "",
            durationMs,
            contentPath ?? "");
    }

    /// <summary>
    /// Lists library assets, optionally filtered by kind. Many list calls here return [] when
    /// unconfigured, but this one throws from EnsureConfigured. GetFromJsonAsync throws on a
    /// non-success status, and a literal null JSON body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteLibraryAsset>> ListAsync(
        string? kind = null,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        // The kind is percent-escaped, so a value such as "a b&c" is sent as a%20b%26c and cannot
        // add extra query parameters.
        var path = string.IsNullOrWhiteSpace(kind)
            ? "/api/v1/library/assets"
            : "/api/v1/library/assets?kind=" + Uri.EscapeDataString(kind);
        return await http.GetFromJsonAsync<List<RemoteLibraryAsset>>(path, JsonOpts, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>
    /// Returns null when unconfigured and swallows every failure, including cancellation, malformed
    /// JSON and HTTP errors. Callers must treat null as "unknown", not as "no storage".
    /// </summary>
    public async Task<RemoteLibraryStorageStatus?> GetStorageAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return null;
        using var http = CreateHttp();
        try
        {
            return await http.GetFromJsonAsync<RemoteLibraryStorageStatus>(
                    "/api/v1/library/storage", JsonOpts, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            return null; // best-effort: storage display is non-critical
        }
    }

    /// <summary>
    /// Streams one library asset's content to a local path. ResponseHeadersRead returns as soon as
    /// the headers arrive, so a large file is copied in chunks instead of being buffered in memory
    /// first.
    /// </summary>
    public async Task DownloadContentAsync(string assetId, string destinationPath, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http.GetAsync(
                "/api/v1/library/assets/" + Uri.EscapeDataString(assetId) + "/content",
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        // The status is checked before the destination directory or file is created, so a failed
        // request leaves the disk untouched. File.Create below overwrites any existing file at the
        // path.
        response.EnsureSuccessStatusCode();
        // Creates any missing parent folders and does nothing if they already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = File.Create(destinationPath);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a library asset. A 404 counts as success, so deleting an asset that is already gone
    /// is not an error. Any other failure throws with the status and the response body.
    /// </summary>
    public async Task DeleteAsync(string assetId, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http
            .DeleteAsync("/api/v1/library/assets/" + Uri.EscapeDataString(assetId), cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException($"Library delete failed: {(int)response.StatusCode} {body}");
        }
    }

    /// <summary>
    /// Fetches one saved studio session document. Null is returned both when unconfigured and when
    /// the server answers 404, so a missing session and an absent backend look the same to the
    /// caller. Other error statuses throw HttpRequestException from EnsureSuccessStatusCode.
    /// </summary>
    public async Task<RemoteStudioSessionDocument?> GetStudioSessionAsync(
        string sessionId = "default",
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return null;
        using var http = CreateHttp();
        using var response = await http
            .GetAsync("/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId), cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content
            .ReadFromJsonAsync<RemoteStudioSessionDocument>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Saves a session document with PUT under the given id. An unconfigured client returns without
    /// sending anything, so the save is silently skipped. A 409 carrying a session-limit code
    /// throws SessionLimitReachedException, and any other failure throws InvalidOperationException
    /// with the status and body.
    /// </summary>
    public async Task PutStudioSessionAsync(
        RemoteStudioSessionDocument sessionDocument,
        string sessionId = "default",
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return;
        using var http = CreateHttp();
        using var response = await http.PutAsJsonAsync(
                "/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId),
                sessionDocument,
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Atomic create guard: backend returns 409 when free plan has no session slot.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // SessionLimitFrom returns null for a 409 with any other error code or with a body
                // that is not JSON. Those cases fall through to the generic exception below.
                var limit = SessionLimitFrom(body);
                if (limit is not null)
                    throw limit;
            }

            throw new InvalidOperationException($"Session save failed: {(int)response.StatusCode} {body}");
        }
    }

    /// <summary>
    /// Asks the server, with a bodiless POST, for the hydrate manifest of a session. A 404 maps to
    /// an empty manifest (an empty list and two nulls) rather than null, so callers can iterate it
    /// directly. Null comes back only when unconfigured or when the body is a literal JSON null.
    /// </summary>
    public async Task<RemoteHydrateManifest?> GetHydrateManifestAsync(
        string sessionId = "default",
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return null;
        using var http = CreateHttp();
        using var response = await http
            .PostAsync("/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId) + "/hydrate-manifest", null, cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new RemoteHydrateManifest([], null, null);
        response.EnsureSuccessStatusCode();
        return await response.Content
            .ReadFromJsonAsync<RemoteHydrateManifest>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same streaming download as DownloadContentAsync, but against the catalog asset endpoint. The
    /// target file is created, or overwritten, only after a success status.
    /// </summary>
    public async Task DownloadCatalogContentAsync(string assetId, string destinationPath, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http.GetAsync(
                "/api/v1/catalog/assets/" + Uri.EscapeDataString(assetId) + "/content",
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = File.Create(destinationPath);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists system catalog media, optionally filtered by kind. It returns an empty list when
    /// unconfigured rather than throwing, but an HTTP error status still throws from
    /// GetFromJsonAsync.
    /// </summary>
    public async Task<IReadOnlyList<RemoteSystemCatalogMedia>> ListSystemCatalogMediaAsync(
        string? kind = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return [];
        using var http = CreateHttp();
        var path = string.IsNullOrWhiteSpace(kind)
            ? "/api/v1/assets"
            : "/api/v1/assets?kind=" + Uri.EscapeDataString(kind);
        return await http.GetFromJsonAsync<List<RemoteSystemCatalogMedia>>(path, JsonOpts, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>
    /// Downloads system catalog media from the asset URL itself, which has no /content suffix
    /// unlike the library and catalog downloads. The copy flow is otherwise the same.
    /// </summary>
    public async Task DownloadSystemCatalogMediaAsync(string assetId, string destinationPath, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http.GetAsync(
                "/api/v1/assets/" + Uri.EscapeDataString(assetId),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = File.Create(destinationPath);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the workspace's studio sessions. The result is empty when unconfigured or for a
    /// literal null body, and an error status throws HttpRequestException.
    /// </summary>
    public async Task<IReadOnlyList<RemoteStudioSessionListItem>> ListStudioSessionsAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return [];
        using var http = CreateHttp();
        return await http.GetFromJsonAsync<List<RemoteStudioSessionListItem>>(
                "/api/v1/studio/sessions", JsonOpts, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>
    /// Creates a session from an anonymous body that serializes in camelCase as title, isPortrait
    /// and catalogEditScratch; a null title is sent as JSON null. A 409 with a limit code throws
    /// SessionLimitReachedException first. Any other failure then throws HttpRequestException from
    /// EnsureSuccessStatusCode.
    /// </summary>
    public async Task<RemoteStudioSessionListItem?> CreateStudioSessionAsync(
        string? title = null,
        bool isPortrait = true,
        bool catalogEditScratch = false,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return null;
        using var http = CreateHttp();
        using var response = await http.PostAsJsonAsync(
                "/api/v1/studio/sessions",
                new { title, isPortrait, catalogEditScratch },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        // Must run before EnsureSuccessStatusCode, which would throw a generic
        // HttpRequestException for the 409 and hide the limit code in the body.
        await ThrowIfSessionLimitAsync(response, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content
            .ReadFromJsonAsync<RemoteStudioSessionListItem>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a new session by copying a template. A 409 with a limit code throws the typed
    /// exception. Every other failure, including a 409 without such a code, returns null.
    /// </summary>
    public async Task<RemoteStudioSessionListItem?> ForkSessionFromTemplateAsync(
        string templateId,
        string? title = null,
        bool catalogEditScratch = false,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return null;
        using var http = CreateHttp();
        using var response = await http.PostAsJsonAsync(
                "/api/v1/studio/sessions/from-template",
                new { templateId, title, catalogEditScratch },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        await ThrowIfSessionLimitAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteStudioSessionListItem>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without a request for a blank id or an unconfigured client. Otherwise it
    /// returns whether the server answered with a success status, so a 404 gives false here, unlike
    /// in the library DeleteAsync.
    /// </summary>
    public async Task<bool> DeleteStudioSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(sessionId)) return false;
        using var http = CreateHttp();
        using var response = await http
            .DeleteAsync("/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId), cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Tells the server that a session was opened. Blank ids and an unconfigured client skip the
    /// call, and the response status is never inspected.
    /// </summary>
    public async Task TouchStudioSessionOpenedAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(sessionId)) return;
        using var http = CreateHttp();
        using var response = await http
            .PostAsync("/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId) + "/opened", null, cancellationToken)
            .ConfigureAwait(false);
        // best-effort ordering hint; ignore failures
    }

    /// <summary>
    /// Renames a session with PATCH. The title is trimmed first, and an empty result (including
    /// null or whitespace input) returns null without a request. A non-success status also returns
    /// null, so null alone does not say which case occurred.
    /// </summary>
    public async Task<RemoteStudioSessionListItem?> RenameStudioSessionAsync(
        string sessionId,
        string title,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(sessionId))
            return null;
        var trimmed = title?.Trim() ?? "";
        if (trimmed.Length == 0)
            return null;
        using var http = CreateHttp();
        using var response = await http.PatchAsJsonAsync(
                "/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId) + "/title",
                new { title = trimmed },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteStudioSessionListItem>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reports that a session went live. A blank session id or platform returns null without a
    /// request. The platform is normalized before sending, e.g. " Web " is sent as "web".
    /// </summary>
    public async Task<RemoteStudioSessionListItem?> MarkStudioSessionLiveAsync(
        string sessionId,
        string platform,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(platform))
            return null;
        using var http = CreateHttp();
        using var response = await http.PostAsJsonAsync(
                "/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId) + "/live-started",
                new { platform = platform.Trim().ToLowerInvariant() },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteStudioSessionListItem>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reports the end of a live session with its totals. Each count is clamped at zero before
    /// sending, e.g. durationSeconds -5 is sent as 0, so the server never receives a negative
    /// figure. A non-success status returns null.
    /// </summary>
    public async Task<RemoteStudioSessionListItem?> EndStudioSessionLiveAsync(
        string sessionId,
        long durationSeconds,
        long comments,
        long aiReplies,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(sessionId))
            return null;
        using var http = CreateHttp();
        using var response = await http.PostAsJsonAsync(
                "/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId) + "/live-ended",
                new
                {
                    durationSeconds = Math.Max(0, durationSeconds),
                    comments = Math.Max(0, comments),
                    aiReplies = Math.Max(0, aiReplies),
                },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteStudioSessionListItem>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists session templates, optionally filtered by aspect, which is escaped into the query
    /// string. Unconfigured returns [] and an HTTP error throws.
    /// </summary>
    public async Task<IReadOnlyList<RemoteSessionTemplateListItem>> ListSessionTemplatesAsync(
        string? aspect = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return [];
        using var http = CreateHttp();
        var path = string.IsNullOrWhiteSpace(aspect)
            ? "/api/v1/catalog/session-templates"
            : "/api/v1/catalog/session-templates?aspect=" + Uri.EscapeDataString(aspect);
        return await http.GetFromJsonAsync<List<RemoteSessionTemplateListItem>>(path, JsonOpts, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>
    /// Creates a session template. Unconfigured and every non-success status both return null, so
    /// no server error text reaches the caller.
    /// </summary>
    public async Task<RemoteUpsertSessionTemplateResult?> CreateSessionTemplateAsync(
        RemoteUpsertSessionTemplateRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return null;
        using var http = CreateHttp();
        using var response = await http.PostAsJsonAsync(
                "/api/v1/catalog/session-templates",
                request,
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteUpsertSessionTemplateResult>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Updates a template by id; a blank id returns null without a request, and any non-success
    /// status also returns null.
    /// </summary>
    public async Task<RemoteUpsertSessionTemplateResult?> UpdateSessionTemplateAsync(
        string templateId,
        RemoteUpsertSessionTemplateRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(templateId))
            return null;
        using var http = CreateHttp();
        // The record is copied with Id set to the URL's template id, so the body and the path
        // always name the same template. The caller's request object is not modified.
        using var response = await http.PutAsJsonAsync(
                "/api/v1/catalog/session-templates/" + Uri.EscapeDataString(templateId),
                request with { Id = templateId },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteUpsertSessionTemplateResult>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces a template's poster image. A blank id or a path that does not exist returns null
    /// before the file is opened. The part's content type is guessed from the extension, and a
    /// non-success status returns null.
    /// </summary>
    public async Task<RemoteUpsertSessionTemplateResult?> UploadSessionTemplatePosterAsync(
        string templateId,
        string posterFilePath,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(templateId) || !File.Exists(posterFilePath))
            return null;
        await using var fs = File.OpenRead(posterFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(posterFilePath));
        content.Add(file, "file", Path.GetFileName(posterFilePath));
        using var http = CreateHttp();
        using var response = await http
            .PostAsync("/api/v1/catalog/session-templates/" + Uri.EscapeDataString(templateId) + "/poster", content, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteUpsertSessionTemplateResult>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists AI avatars. Unlike most list calls here, an error status becomes an
    /// InvalidOperationException that includes the status code and the raw response body, so the
    /// caller sees the server's reason.
    /// </summary>
    public async Task<IReadOnlyList<RemoteAiAvatarListItem>> ListAiAvatarsAsync(
        string? aspect = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return [];
        using var http = CreateHttp();
        var path = string.IsNullOrWhiteSpace(aspect)
            ? "/api/v1/catalog/ai-avatars"
            : "/api/v1/catalog/ai-avatars?aspect=" + Uri.EscapeDataString(aspect);
        using var response = await http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Trim drops the trailing space left when the error body is empty, so "GET ai-avatars
            // failed: 500 " ends at "500".
            throw new InvalidOperationException($"GET ai-avatars failed: {(int)response.StatusCode} {errBody}".Trim());
        }

        return await response.Content
                   .ReadFromJsonAsync<List<RemoteAiAvatarListItem>>(JsonOpts, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>
    /// Loads one avatar's detail. An unconfigured client, a blank id and every failure, including a
    /// 404, cancellation or bad JSON, all return null.
    /// </summary>
    public async Task<RemoteAiAvatarDetail?> GetAiAvatarAsync(string avatarId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId))
            return null;
        using var http = CreateHttp();
        try
        {
            return await http.GetFromJsonAsync<RemoteAiAvatarDetail>(
                    "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId),
                    JsonOpts,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Built anew on each use from the current workspace id, so it follows the latest Configure
    /// call.
    /// </summary>
    private string ClipBindingsPath => "/api/v1/workspaces/" + Uri.EscapeDataString(_workspaceId) + "/avatar-clip-bindings";

    /// <summary>
    /// Lists clip bindings for one avatar. The workspace id must parse as a GUID, so the "default"
    /// workspace yields an empty list without any request. A blank avatar id, an unconfigured
    /// client and every request failure also give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteAvatarClipBinding>> ListAvatarClipBindingsAsync(
        string avatarId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId) || !Guid.TryParse(_workspaceId, out _))
            return [];
        using var http = CreateHttp();
        try
        {
            return await http
                       .GetFromJsonAsync<List<RemoteAvatarClipBinding>>(
                           ClipBindingsPath + "?avatarId=" + Uri.EscapeDataString(avatarId), JsonOpts, cancellationToken)
                       .ConfigureAwait(false)
                   ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Creates or updates the binding for one clip with PUT. Unlike the list call, it does not
    /// check that the workspace id is a GUID. On a failure status it throws
    /// InvalidOperationException with the server message, the error code or a fixed fallback.
    /// </summary>
    public async Task<RemoteAvatarClipBinding?> UpsertAvatarClipBindingAsync(
        string clipId, RemoteUpsertAvatarClipBinding binding, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http
            .PutAsJsonAsync(ClipBindingsPath + "/" + Uri.EscapeDataString(clipId), binding, JsonOpts, cancellationToken)
            .ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(responseBody, "Không lưu được nội dung video."));
        using var document = JsonDocument.Parse(responseBody);
        // A success body that carries a removed property, whatever its value, makes the method
        // return null instead of a deserialized binding.
        if (document.RootElement.TryGetProperty("removed", out _))
            return null;
        return JsonSerializer.Deserialize<RemoteAvatarClipBinding>(document.RootElement, JsonOpts);
    }

    /// Server-backed avatar script, edited from the desktop.
    private string AvatarScriptPath(string avatarId) =>
        "/api/v1/workspaces/" + Uri.EscapeDataString(_workspaceId) + "/avatar-scripts/" + Uri.EscapeDataString(avatarId);

    /// <summary>
    /// Root path for live scripts in the current workspace. Individual scripts sit below it,
    /// addressed by a Guid in D format: 32 hex digits in 8-4-4-4-12 groups with hyphens and no
    /// braces.
    /// </summary>
    private string LiveScriptsPath =>
        "/api/v1/workspaces/" + Uri.EscapeDataString(_workspaceId) + "/live-scripts";

    /// <summary>
    /// Reads an avatar's script. A non-success status throws with the server's message, error code
    /// or a fixed fallback. A literal null body is replaced by an empty script carrying the
    /// requested avatar id, an empty string, two empty lists and a null.
    /// </summary>
    public async Task<RemoteAvatarScript?> GetAvatarScriptAsync(string avatarId, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http.GetAsync(AvatarScriptPath(avatarId), cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(body, "Không tải được kịch bản avatar."));
        return JsonSerializer.Deserialize<RemoteAvatarScript>(body, JsonOpts)
               ?? new RemoteAvatarScript(avatarId, "", [], [], null);
    }

    /// <summary>
    /// Saves an avatar script with PUT and returns the server's stored copy. Unlike the read, a
    /// literal null body throws instead of producing an empty script.
    /// </summary>
    public async Task<RemoteAvatarScript> SaveAvatarScriptAsync(
        string avatarId, RemoteSaveAvatarScript script, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http
            .PutAsJsonAsync(AvatarScriptPath(avatarId), script, JsonOpts, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(body, "Không lưu được kịch bản avatar."));
        return JsonSerializer.Deserialize<RemoteAvatarScript>(body, JsonOpts)
               ?? throw new InvalidOperationException("Không lưu được kịch bản avatar.");
    }

    /// <summary>
    /// Uploads the audio for one script line as a multipart form. The file part is always sent as
    /// application/octet-stream, whatever its extension. source is always sent, while voice and
    /// durationMs are optional parts.
    /// </summary>
    public async Task<RemoteAvatarScriptLine> UploadAvatarScriptAudioAsync(
        string avatarId, string lineId, string audioFilePath, string source,
        string? voiceCode, long? durationMs, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        await using var fs = File.OpenRead(audioFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Add(file, "file", Path.GetFileName(audioFilePath));
        content.Add(new StringContent(source), "source");
        if (!string.IsNullOrWhiteSpace(voiceCode))
            content.Add(new StringContent(voiceCode), "voice");
        // Only positive durations are sent, formatted with the invariant culture, so 1500 is
        // always written as "1500" with no group separators. Null, zero and negative values leave
        // the part out.
        if (durationMs is > 0)
            content.Add(new StringContent(durationMs.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)), "durationMs");
        using var http = CreateHttp();
        using var response = await http
            .PostAsync($"{AvatarScriptPath(avatarId)}/lines/{Uri.EscapeDataString(lineId)}/audio", content, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(body, "Không tải lên được âm thanh."));
        return JsonSerializer.Deserialize<RemoteAvatarScriptLine>(body, JsonOpts)
               ?? throw new InvalidOperationException("Không tải lên được âm thanh.");
    }

    /// <summary>
    /// Downloads one line's audio by writing first to a sibling .tmp file (line1.mp3 becomes
    /// line1.mp3.tmp) and then moving it over the destination. An existing file is therefore
    /// replaced only after the full copy has finished.
    /// </summary>
    public async Task DownloadAvatarScriptAudioAsync(
        string avatarId, string lineId, string destinationPath, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http.GetAsync(
                $"{AvatarScriptPath(avatarId)}/lines/{Uri.EscapeDataString(lineId)}/audio",
                HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var tmp = destinationPath + ".tmp";
        // The braced using statements close both streams before the move; the output file must be
        // closed so that it is fully written and can be renamed.
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var output = File.Create(tmp))
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        // The overwrite flag replaces any existing destination file, and after the move the
        // temporary file no longer exists.
        File.Move(tmp, destinationPath, true);
    }

    /// <summary>
    /// Shared request path for the live-script calls. The send delegate receives the per-call
    /// HttpClient and issues the request, and the body is always read as text. On failure, a
    /// session-limit code throws SessionLimitReachedException and any other error becomes an
    /// InvalidOperationException with a translated or fallback message. On success the body is
    /// deserialized to T, and a literal null throws with the fallback text.
    /// </summary>
    private async Task<T> SendLiveScriptAsync<T>(
        Func<HttpClient, Task<HttpResponseMessage>> send,
        string fallback,
        CancellationToken cancellationToken)
    {
        // Configuration is checked here. Wrappers that open a file first, such as the live-script
        // uploads, reach this check only after the file is open.
        EnsureConfigured();
        using var http = CreateHttp();
        // The send uses the token the delegate captured, which each wrapper here also passes in as
        // cancellationToken for reading the body.
        using var response = await send(http).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // On failure, ReadError yields the message text, the error code or the fallback, and
        // LiveScriptError then maps that value. "TOO_MANY_LINES" gets its own message, while an
        // unlisted all-caps code such as "RATE_LIMIT" is replaced by the fallback text. Text
        // containing lowercase letters, such as a server message, passes through unchanged.
        if (!response.IsSuccessStatusCode)
        {
            // Quota exhaustion carries SESSION_LIMIT_REACHED — surface it
            // as that type so the view shows the upgrade CTA rather than a raw code.
            var limit = SessionLimitFrom(body);
            if (limit is not null)
                throw limit;
            // ReadError falls back to the raw error code when the body has no message.
            throw new InvalidOperationException(LiveScriptError(ReadError(body, fallback), fallback));
        }

        return JsonSerializer.Deserialize<T>(body, JsonOpts)
               ?? throw new InvalidOperationException(fallback);
    }

    // The API's SCREAMING_SNAKE error codes render as raw gibberish, so translate
    // the ones the caller can meaningfully act on into Vietnamese.
    private static string LiveScriptError(string code, string fallback) => code switch
    {
        "LIVE_SCRIPT_NOT_FOUND" => "Kịch bản live không còn tồn tại.",
        "AVATAR_NOT_FOUND" => "Avatar không còn tồn tại.",
        "CLIP_NOT_FOUND" => "Có video không còn thuộc avatar của kịch bản — hãy mở lại kịch bản.",
        "PRODUCT_NOT_FOUND" => "Có sản phẩm không còn trong thư viện — hãy mở lại kịch bản.",
        "SESSION_NOT_FOUND" => "Phiên live không còn tồn tại.",
        "FORBIDDEN" => "Bạn không có quyền với kịch bản này.",
        "TOO_MANY_LINES" => "Kịch bản có quá nhiều câu thoại.",
        _ when code.Length > 0 && !code.All(c => char.IsUpper(c) || c == '_') => code,
        _ => fallback,
    };

    /// <summary>
    /// Lists the live scripts in the workspace; every failure throws through the shared path.
    /// </summary>
    public Task<IReadOnlyList<RemoteLiveScriptListItem>> ListLiveScriptsAsync(
        CancellationToken cancellationToken = default) =>
        SendLiveScriptAsync<IReadOnlyList<RemoteLiveScriptListItem>>(
            http => http.GetAsync(LiveScriptsPath, cancellationToken),
            "Không tải được danh sách kịch bản live.", cancellationToken);

    /// <summary>
    /// Fetches one live script. The Guid is formatted with D, so the path segment needs no
    /// escaping.
    /// </summary>
    public Task<RemoteLiveScript> GetLiveScriptAsync(
        Guid scriptId, CancellationToken cancellationToken = default) =>
        SendLiveScriptAsync<RemoteLiveScript>(
            http => http.GetAsync($"{LiveScriptsPath}/{scriptId:D}", cancellationToken),
            "Không tải được kịch bản live.", cancellationToken);

    /// <summary>
    /// Creates a live script from a body that serializes as name, mode and avatarId in camelCase,
    /// and returns the server's copy.
    /// </summary>
    public Task<RemoteLiveScript> CreateLiveScriptAsync(
        string name, string mode, string avatarId, CancellationToken cancellationToken = default) =>
        SendLiveScriptAsync<RemoteLiveScript>(
            http => http.PostAsJsonAsync(LiveScriptsPath, new { name, mode, avatarId }, JsonOpts, cancellationToken),
            "Không tạo được kịch bản live.", cancellationToken);

    /// <summary>
    /// Saves a live script with PUT. Errors such as CLIP_NOT_FOUND or PRODUCT_NOT_FOUND come back
    /// as the translated messages from LiveScriptError.
    /// </summary>
    public Task<RemoteLiveScript> SaveLiveScriptAsync(
        Guid scriptId, RemoteSaveLiveScript script, CancellationToken cancellationToken = default) =>
        SendLiveScriptAsync<RemoteLiveScript>(
            http => http.PutAsJsonAsync($"{LiveScriptsPath}/{scriptId:D}", script, JsonOpts, cancellationToken),
            "Không lưu được kịch bản live.", cancellationToken);

    /// <summary>
    /// Deletes a live script through the shared error handling. The response body is parsed as a
    /// JsonElement only to run that path and is then discarded.
    /// </summary>
    public async Task DeleteLiveScriptAsync(
        Guid scriptId, CancellationToken cancellationToken = default)
    {
        await SendLiveScriptAsync<JsonElement>(
            http => http.DeleteAsync($"{LiveScriptsPath}/{scriptId:D}", cancellationToken),
            "Không xóa được kịch bản live.", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Duplicates a live script; a null name is sent as JSON null in the body.
    /// </summary>
    public Task<RemoteLiveScript> DuplicateLiveScriptAsync(
        Guid scriptId, string? name = null, CancellationToken cancellationToken = default) =>
        SendLiveScriptAsync<RemoteLiveScript>(
            http => http.PostAsJsonAsync($"{LiveScriptsPath}/{scriptId:D}/duplicate",
                new { name }, JsonOpts, cancellationToken),
            "Không nhân bản được kịch bản live.", cancellationToken);

    /// <summary>
    /// Uploads a video for a live script. The file is opened and the form built before
    /// SendLiveScriptAsync runs, and the stream stays open until that awaited call completes.
    /// Unlike the audio upload, the content type is guessed from the extension.
    /// </summary>
    public async Task<RemoteLiveScriptClip> UploadLiveScriptVideoAsync(
        Guid scriptId, string videoFilePath, CancellationToken cancellationToken = default)
    {
        await using var fs = File.OpenRead(videoFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(videoFilePath));
        content.Add(file, "file", Path.GetFileName(videoFilePath));
        return await SendLiveScriptAsync<RemoteLiveScriptClip>(
            http => http.PostAsync($"{LiveScriptsPath}/{scriptId:D}/videos", content, cancellationToken),
            "Không tải lên được video.", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads audio for one line of a live script with the same form fields and rules as the
    /// avatar-script audio upload. It goes through the shared live-script error path, so limit
    /// codes raise SessionLimitReachedException.
    /// </summary>
    public async Task<RemoteAvatarScriptLine> UploadLiveScriptAudioAsync(
        Guid scriptId, string lineId, string audioFilePath, string source,
        string? voiceCode, long? durationMs, CancellationToken cancellationToken = default)
    {
        await using var fs = File.OpenRead(audioFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Add(file, "file", Path.GetFileName(audioFilePath));
        content.Add(new StringContent(source), "source");
        if (!string.IsNullOrWhiteSpace(voiceCode))
            content.Add(new StringContent(voiceCode), "voice");
        if (durationMs is > 0)
            content.Add(
                new StringContent(durationMs.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                "durationMs");
        return await SendLiveScriptAsync<RemoteAvatarScriptLine>(
            http => http.PostAsync(
                $"{LiveScriptsPath}/{scriptId:D}/lines/{Uri.EscapeDataString(lineId)}/audio",
                content, cancellationToken),
            "Không tải lên được âm thanh.", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads a live-script line's audio with the same temp-file-then-move sequence as the
    /// avatar-script download. Errors throw HttpRequestException from EnsureSuccessStatusCode
    /// rather than the translated messages.
    /// </summary>
    public async Task DownloadLiveScriptAudioAsync(
        Guid scriptId, string lineId, string destinationPath, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http
            .GetAsync($"{LiveScriptsPath}/{scriptId:D}/lines/{Uri.EscapeDataString(lineId)}/audio",
                HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var tmp = destinationPath + ".tmp";
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var output = File.Create(tmp))
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        File.Move(tmp, destinationPath, true);
    }

    /// <summary>
    /// Creates a studio session from a live script and returns the new session. A session-limit
    /// code in the error body throws SessionLimitReachedException through the shared path.
    /// </summary>
    public Task<RemoteStudioSessionListItem> CreateSessionFromLiveScriptAsync(
        Guid scriptId, string? title, bool isPortrait, CancellationToken cancellationToken = default) =>
        SendLiveScriptAsync<RemoteStudioSessionListItem>(
            http => http.PostAsJsonAsync($"{LiveScriptsPath}/{scriptId:D}/sessions",
                new { title, isPortrait }, JsonOpts, cancellationToken),
            "Không tạo được phiên live.", cancellationToken);

    /// <summary>
    /// Workspace-scoped path for a session's live script, separate from the /api/v1/studio/sessions
    /// routes used elsewhere. Both ids are escaped.
    /// </summary>
    private string SessionLiveScriptPath(string sessionId) =>
        $"/api/v1/workspaces/{Uri.EscapeDataString(_workspaceId)}/studio-sessions/{Uri.EscapeDataString(sessionId)}/live-script";

    /// <summary>
    /// Assigns a live script to a session with PUT and a body containing only scriptId.
    /// </summary>
    public Task<RemoteStudioSessionListItem> SetSessionLiveScriptAsync(
        string sessionId, Guid scriptId, CancellationToken cancellationToken = default) =>
        SendLiveScriptAsync<RemoteStudioSessionListItem>(
            http => http.PutAsJsonAsync(SessionLiveScriptPath(sessionId), new { scriptId }, JsonOpts, cancellationToken),
            "Không gán được kịch bản cho phiên live.", cancellationToken);

    /// <summary>
    /// Asks the server to make sure a session has a live script and returns that script's id. Null
    /// comes back when liveScriptId is missing, is not a JSON string, or does not parse as a Guid;
    /// for example, {"liveScriptId":null} gives null.
    /// </summary>
    public async Task<Guid?> EnsureSessionLiveScriptAsync(
        string sessionId, CancellationToken cancellationToken = default)
    {
        var root = await SendLiveScriptAsync<JsonElement>(
            http => http.PostAsync(SessionLiveScriptPath(sessionId) + "/ensure", null, cancellationToken),
            "Không tải được kịch bản của phiên live.", cancellationToken).ConfigureAwait(false);
        return root.TryGetProperty("liveScriptId", out var idElement)
               && idElement.ValueKind == JsonValueKind.String
               && Guid.TryParse(idElement.GetString(), out var guid)
            ? guid
            : null;
    }

    /// <summary>
    /// Sets or clears a clip's transcript, sending a null transcript as JSON null. It returns false
    /// when unconfigured or on any non-success status, without error details.
    /// </summary>
    public async Task<bool> UpdateAvatarClipTranscriptAsync(
        string avatarId,
        string clipId,
        string? transcript,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return false;
        using var http = CreateHttp();
        using var response = await http.PutAsJsonAsync(
                "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId) + "/clips/" +
                Uri.EscapeDataString(clipId),
                new { transcript },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Asks the server to transcribe a clip's audio. Known error codes map to specific user
    /// messages, a 403 without a known code maps to an owner-only message, and everything else maps
    /// to a generic retry message. A literal null success body also throws the generic message.
    /// </summary>
    public async Task<RemoteAvatarClipTranscript> TranscribeAvatarClipAsync(
        string avatarId,
        string clipId,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        // Transcription gets its own, shorter timeout than the client default.
        http.Timeout = TimeSpan.FromMinutes(3);
        using var response = await http
            .PostAsync(
                $"/api/v1/catalog/ai-avatars/{Uri.EscapeDataString(avatarId)}/clips/{Uri.EscapeDataString(clipId)}/transcribe",
                null,
                cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The empty fallback sends an unreadable body to the default arm. ReadError prefers a
            // non-empty message field, so a code is matched only when the body has no such
            // message.
            var errorCode = ReadError(body, "");
            var message = errorCode switch
            {
                "INSUFFICIENT_CREDITS" => "Không đủ credit để chép lời video.",
                "AI_NOT_CONFIGURED" => "Máy chủ chưa cấu hình AI chép lời.",
                "AI_BUDGET_EXCEEDED" or "AI_RATE_LIMITED" => "AI đang tạm giới hạn lượt dùng — thử lại sau.",
                "AUDIO_EXTRACT_FAILED" => "Không tách được âm thanh từ video (video không có tiếng?).",
                _ => response.StatusCode == HttpStatusCode.Forbidden
                    ? "Chỉ chủ avatar mới chép lời được video."
                    : "Chép lời thất bại, thử lại sau.",
            };
            throw new InvalidOperationException(message);
        }

        return JsonSerializer.Deserialize<RemoteAvatarClipTranscript>(body, JsonOpts)
            ?? throw new InvalidOperationException("Chép lời thất bại, thử lại sau.");
    }

    /// Atomic backend guard returns 409 carrying `SESSION_LIMIT_REACHED` when the free
    /// plan's session cap is hit despite a stale local count — surface that as a typed
    /// error so the UI shows the upgrade prompt instead of a generic failure.
    /// Also covers the trial ending (`TRIAL_ENDED`).
    private static async Task ThrowIfSessionLimitAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        // Only a 409 is inspected. For any other status the body stays unread and the caller
        // continues with its own handling.
        if (response.StatusCode != HttpStatusCode.Conflict)
            return;
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var limit = SessionLimitFrom(body);
        // A 409 without a limit code also returns normally, so each caller decides what that
        // failure means.
        if (limit is not null)
            throw limit;
    }

    /// <summary>
    /// Returns the exception object, without throwing it, when the body's error is
    /// SESSION_LIMIT_REACHED or TRIAL_ENDED, and null otherwise. maxSessions is kept only when it
    /// is a JSON number, and message is passed through. An empty or non-JSON body is caught and
    /// yields null. For example, {"error":"TRIAL_ENDED"} gives an exception with no max, no message
    /// and trialEnded set to true.
    /// </summary>
    private static SessionLimitReachedException? SessionLimitFrom(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var code))
            {
                var errorCode = code.GetString();
                if (errorCode is not ("SESSION_LIMIT_REACHED" or "TRIAL_ENDED"))
                    return null;
                int? max = doc.RootElement.TryGetProperty("maxSessions", out var m) && m.ValueKind == JsonValueKind.Number
                    ? m.GetInt32() : (int?)null;
                string? msg = doc.RootElement.TryGetProperty("message", out var s) ? s.GetString() : null;
                return new SessionLimitReachedException(max, msg, trialEnded: errorCode == "TRIAL_ENDED");
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// Pull the human-readable message out of an (RFC 7807-ish) error body, falling back to the raw code.
    private static string ReadError(string body, string fallback)
    {
        // Lookup order is a non-empty message, then a non-empty error code, then the fallback. Any
        // parse failure, including an empty body, returns the fallback. For example,
        // {"error":"FORBIDDEN"} gives "FORBIDDEN", which LiveScriptError can then translate.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var message))
            {
                var text = message.GetString();
                if (!string.IsNullOrEmpty(text)) return text;
            }

            if (doc.RootElement.TryGetProperty("error", out var code))
            {
                var text = code.GetString();
                if (!string.IsNullOrEmpty(text)) return text;
            }

            return fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Creates an AI avatar. A 409 or 413 throws InvalidOperationException with the server's
    /// message through ThrowOnLimitAsync. Other failures and an unconfigured client return null.
    /// </summary>
    public async Task<RemoteUpsertAiAvatarResult?> CreateAiAvatarAsync(
        RemoteUpsertAiAvatarRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return null;
        using var http = CreateHttp();
        using var response = await http.PostAsJsonAsync(
                "/api/v1/catalog/ai-avatars",
                request,
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        await ThrowOnLimitAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteUpsertAiAvatarResult>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Updates an avatar, copying the path id into the body's Id. There is no limit check here, so
    /// a 409 or 413 returns null like any other failure.
    /// </summary>
    public async Task<RemoteUpsertAiAvatarResult?> UpdateAiAvatarAsync(
        string avatarId,
        RemoteUpsertAiAvatarRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId))
            return null;
        using var http = CreateHttp();
        using var response = await http.PutAsJsonAsync(
                "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId),
                request with { Id = avatarId },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteUpsertAiAvatarResult>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes an avatar. It returns false for a blank id, an unconfigured client or any failure
    /// status, including 404.
    /// </summary>
    public async Task<bool> DeleteAiAvatarAsync(string avatarId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId))
            return false;
        using var http = CreateHttp();
        using var response = await http
            .DeleteAsync("/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId), cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Deletes one clip. A 409 or 413 throws from ThrowOnLimitAsync. A 404 counts as success, so
    /// repeated deletes return true, and other failures return false.
    /// </summary>
    public async Task<bool> DeleteAiAvatarClipAsync(string avatarId, string clipId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId) ||
            string.IsNullOrWhiteSpace(clipId))
            return false;
        using var http = CreateHttp();
        using var response = await http
            .DeleteAsync(
                "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId) + "/clips/" +
                Uri.EscapeDataString(clipId),
                cancellationToken)
            .ConfigureAwait(false);
        await ThrowOnLimitAsync(response, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
    }

    /// <summary>
    /// Saves the clip order by sending the ids in the list's order as clipIds. An unconfigured
    /// client throws, and a failure status throws with the status code only, not the body.
    /// </summary>
    public async Task ReorderAiAvatarClipsAsync(
        string avatarId, IReadOnlyList<string> clipIds, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        using var http = CreateHttp();
        using var response = await http.PutAsJsonAsync(
                "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId) + "/clip-order",
                new { clipIds },
                JsonOpts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Không lưu được thứ tự video ({(int)response.StatusCode}).");
    }

    /// <summary>
    /// Uploads an avatar poster with the same preconditions and null-on-failure behavior as the
    /// template poster upload.
    /// </summary>
    public async Task<RemoteUpsertAiAvatarResult?> UploadAiAvatarPosterAsync(
        string avatarId,
        string posterFilePath,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId) || !File.Exists(posterFilePath))
            return null;
        await using var fs = File.OpenRead(posterFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(posterFilePath));
        content.Add(file, "file", Path.GetFileName(posterFilePath));
        using var http = CreateHttp();
        using var response = await http
            .PostAsync(
                "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId) + "/poster",
                content,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteUpsertAiAvatarResult>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// Replace one existing clip's video only. 404 (clip not found / not a clip)
    /// falls through to false so callers can use it as a cheap capability probe
    /// against an unknown server-side clip id before deciding to add the clip.
    public async Task<bool> ReplaceAiAvatarClipVideoAsync(
        string avatarId,
        string clipId,
        string videoFilePath,
        CancellationToken cancellationToken = default)
    {
        // Every precondition returns false before the file is opened, so false covers a missing
        // local file as well as an unknown or rejected clip.
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId) ||
            string.IsNullOrWhiteSpace(clipId) || !File.Exists(videoFilePath))
            return false;
        await using var fs = File.OpenRead(videoFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(videoFilePath));
        content.Add(file, "file", Path.GetFileName(videoFilePath));
        using var http = CreateHttp();
        using var response = await http
            .PostAsync(
                "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId) + "/clips/" +
                Uri.EscapeDataString(clipId) + "/video",
                content,
                cancellationToken)
            .ConfigureAwait(false);
        // A 409 or 413 throws instead of returning false, so a limit is never mistaken for an
        // unknown clip.
        await ThrowOnLimitAsync(response, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Uploads an avatar's video, sending the replace part as the text "true" or "false". A 409 or
    /// 413 throws via ThrowOnLimitAsync and other failures return null. cancellationToken comes
    /// before replaceExisting in the signature, so callers pass the flag by name or after a token.
    /// </summary>
    public async Task<RemoteUpsertAiAvatarResult?> UploadAiAvatarVideoAsync(
        string avatarId,
        string videoFilePath,
        CancellationToken cancellationToken = default,
        bool replaceExisting = true)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(avatarId) || !File.Exists(videoFilePath))
            return null;
        await using var fs = File.OpenRead(videoFilePath);
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(videoFilePath));
        content.Add(file, "file", Path.GetFileName(videoFilePath));
        content.Add(new StringContent(replaceExisting ? "true" : "false"), "replace");
        using var http = CreateHttp();
        using var response = await http
            .PostAsync(
                "/api/v1/catalog/ai-avatars/" + Uri.EscapeDataString(avatarId) + "/video",
                content,
                cancellationToken)
            .ConfigureAwait(false);
        await ThrowOnLimitAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content
            .ReadFromJsonAsync<RemoteUpsertAiAvatarResult>(JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists catalog voices. An unconfigured client gets an empty list, but unlike the industries
    /// and age-range lists, an HTTP error or bad JSON throws.
    /// </summary>
    public async Task<IReadOnlyList<RemoteCatalogVoiceListItem>> ListCatalogVoicesAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return [];
        using var http = CreateHttp();
        return await http.GetFromJsonAsync<List<RemoteCatalogVoiceListItem>>(
                   "/api/v1/catalog/voices",
                   JsonOpts,
                   cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>
    /// Lists catalog industries; every failure, including cancellation, yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteCatalogIndustryListItem>> ListCatalogIndustriesAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return [];
        using var http = CreateHttp();
        try
        {
            return await http.GetFromJsonAsync<List<RemoteCatalogIndustryListItem>>(
                       "/api/v1/catalog/industries",
                       JsonOpts,
                       cancellationToken)
                       .ConfigureAwait(false)
                   ?? [];
        }
        catch
        {
            // Station may not have migrated the new catalog tables yet — caller
            // falls back to the built-in default taxonomy.
            return [];
        }
    }

    /// <summary>
    /// Same empty-on-any-failure behavior as the industries list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteCatalogAvatarAgeRangeListItem>> ListCatalogAvatarAgeRangesAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return [];
        using var http = CreateHttp();
        try
        {
            return await http.GetFromJsonAsync<List<RemoteCatalogAvatarAgeRangeListItem>>(
                       "/api/v1/catalog/avatar-age-ranges",
                       JsonOpts,
                       cancellationToken)
                       .ConfigureAwait(false)
                   ?? [];
        }
        catch
        {
            // Station may not have migrated the new catalog tables yet — caller
            // falls back to the built-in default taxonomy.
            return [];
        }
    }

    /// <summary>
    /// Hashes the file's full contents with SHA-256 and returns the 32-byte digest as 64 hex
    /// characters. ToHexString produces uppercase, so the result is lowered to match lowercase
    /// hashes.
    /// </summary>
    public static string ComputeSha256Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = System.Security.Cryptography.SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Tries to take the edit lock on a session, appending ?force=true when force is set. An
    /// unconfigured client, any non-success status, a timeout or cancellation, a transport error
    /// and bad JSON all return null. Other exception types still propagate.
    /// </summary>
    public async Task<RemoteSessionEditLock?> AcquireSessionEditLockAsync(
        string sessionId,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return null;
        try
        {
            using var http = CreateHttp();
            // Short timeout: a lock held elsewhere shows up as a failed request in moments.
            http.Timeout = TimeSpan.FromSeconds(10);
            using var response = await http
                .PostAsync("/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId) + "/edit-lock" +
                           (force ? "?force=true" : ""), null, cancellationToken)
                .ConfigureAwait(false);
            // Any non-success status returns null without reading the body.
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content
                .ReadFromJsonAsync<RemoteSessionEditLock>(JsonOpts, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null; // best-effort: an unreachable backend must never block editing
        }
    }

    /// <summary>
    /// Releases the edit lock with a five-second timeout. The status is not checked, and transport
    /// errors, timeouts and cancellation are swallowed.
    /// </summary>
    public async Task ReleaseSessionEditLockAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return;
        try
        {
            using var http = CreateHttp();
            http.Timeout = TimeSpan.FromSeconds(5);
            using var response = await http
                .DeleteAsync("/api/v1/studio/sessions/" + Uri.EscapeDataString(sessionId) + "/edit-lock", cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // best-effort: failures to release are ignored
        }
    }

    /// <summary>
    /// Builds a new HttpClient for a single call, which the caller disposes with using. The current
    /// workspace, device, editor email and token are copied in as default headers at this moment.
    /// The ten-minute default timeout is lowered by TranscribeAvatarClipAsync and the edit-lock
    /// calls for their own requests before they send.
    /// </summary>
    private HttpClient CreateHttp()
    {
        var http = new HttpClient { BaseAddress = _baseUri, Timeout = TimeSpan.FromMinutes(10) };
        // TryAddWithoutValidation adds the raw value without header-format validation. The
        // workspace header is sent on every request, even when its value is "default".
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Workspace-Id", _workspaceId);
        if (!string.IsNullOrWhiteSpace(_deviceId))
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", _deviceId);
        if (!string.IsNullOrWhiteSpace(_editorEmail))
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Editor-Email", _editorEmail);
        if (!string.IsNullOrWhiteSpace(_accessToken))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        return http;
    }

    /// Throws a user-facing exception when the station rejects a request with
    /// 409 (limit reached) or 413 (file too large). Reads the
    /// backend's `message` field verbatim so the desktop can show readable copy.
    private static async Task ThrowOnLimitAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Any other status returns at once and leaves the response body unread for the caller. A
        // 409 or 413 always throws, even when the body carries no message.
        var isLimit = response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.RequestEntityTooLarge;
        if (!isLimit) return;
        // The default text depends on the status. A non-empty string message in the JSON body
        // replaces it, while a non-JSON or differently shaped body keeps the default.
        string message = response.StatusCode == HttpStatusCode.RequestEntityTooLarge
            ? "File quá lớn so với giới hạn của máy chủ."
            : "Đã đạt giới hạn.";
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("message", out var msg) && msg.GetString() is { Length: > 0 } text)
                message = text;
        }
        catch
        {
            // Keep the fallback message when the body isn't the expected shape.
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Throws when no base URI is set. The methods that prefer an exception over an empty result
    /// call it before building any request.
    /// </summary>
    private void EnsureConfigured()
    {
        if (_baseUri == null)
            throw new InvalidOperationException("Library client is not configured (login to backend first).");
    }

    /// <summary>
    /// Maps the lowercased extension to a MIME type, so "Photo.JPG" gives image/jpeg. A path with
    /// no extension or with an unlisted one, such as .heic, gives application/octet-stream.
    /// </summary>
    private static string GuessContentType(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            ".mkv" => "video/x-matroska",
            _ => "application/octet-stream",
        };
    }
}
