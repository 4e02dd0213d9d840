/*
 * Wraps the cloud API for Studio: sign-in and session building, device sessions, admin workspace
 * limits, billing, products, AI generation and speech, and the Facebook and Shopee live
 * integrations. Each call builds its own short-lived HttpClient with a timeout chosen for that
 * endpoint, mostly through CreateAuthed. Most calls pass the response to ReadOrThrowAsync or
 * EnsureOkAsync, which turn failures into typed or InvalidOperationException errors. No
 * per-instance state exists: the caller supplies base URL and token on every call, and only the
 * static JSON options are shared. ConnectCoreAsync merges several sequential answers into one
 * ApiBackendSession.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Services;

/// <summary>
/// Authenticates Studio against the cloud API (<c>POST /api/v1/auth/login</c>), loads the
/// current user and entitlement, validates the license, and wraps the billing, product,
/// AI and live-platform endpoints.
/// </summary>
public sealed class WelroVexApiClient : IWelroVexApiClient
{
    /// <summary>
    /// Shared by every serialize and deserialize call in this class. The Web defaults write
    /// camelCase property names and read case-insensitively, so anonymous payloads such as new {
    /// workspaceId, title } go out as "workspaceId" and "title", and PascalCase records still bind
    /// to camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shown when the API answers with <c>STAFF_CREDIT_LIMIT</c>: the staff account has used up
    /// today's AI credit cap. A plain <c>INSUFFICIENT_CREDITS</c> answer gets its own message.
    /// </summary>
    public const string StaffCreditLimitMessage =
        "Tài khoản nhân viên đã dùng hết hạn mức credit AI hôm nay — AI tạm dừng tới ngày mai, " +
        "hoặc nhờ chủ shop nâng hạn mức.";

    /// <summary>
    /// Password sign-in: passes a null token, so ConnectCoreAsync takes the login branch and puts
    /// the optional device name, revoke list and force flag into the login body.
    /// </summary>
    public async Task<ApiBackendSession> ConnectAsync(
        string baseUrl,
        string email,
        string password,
        string deviceId,
        string appVersion,
        string? workspaceId = null,
        CancellationToken cancellationToken = default,
        ApiDeviceLogin? device = null)
        => await ConnectCoreAsync(baseUrl, email, password, null, deviceId, appVersion, cancellationToken, device);

    /// <summary>
    /// Exchange an existing Bearer token via <c>GET /api/v1/auth/me</c> instead of <c>POST login</c>.
    /// </summary>
    public async Task<ApiBackendSession> ConnectWithTokenAsync(
        string baseUrl,
        string accessToken,
        string deviceId,
        string appVersion,
        CancellationToken cancellationToken = default)
        => await ConnectCoreAsync(baseUrl, null, null, accessToken, deviceId, appVersion, cancellationToken, null);

    /// <summary>Best-effort sign-out (<c>POST /api/v1/auth/logout</c>); never throws on network errors.</summary>
    public async Task LogoutAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        // A blank token means there is no server session to end, so no request is made.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri))
        {
            return;
        }

        // The client lives only for this call and is disposed when the method returns; the 10 s
        // timeout bounds how long sign-out can hold up the caller.
        using var http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            // The response status is not checked: any answer, including an error code, counts as
            // finished, and network errors fall to the catch below.
            await http.PostAsync("/api/v1/auth/logout", null, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Best effort: the local session is cleared either way.
        }
    }

    /// <summary>Import a product draft from a shop URL (<c>POST /api/v1/products/import-url</c>).</summary>
    public async Task<ApiProductImportDraft> ImportProductUrlAsync(
        string baseUrl,
        string accessToken,
        string productUrl,
        CancellationToken cancellationToken = default)
    {
        // Only the base URL and the product URL are required; a blank access token is allowed and
        // simply sends no Authorization header.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(productUrl);

        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException("Backend URL is invalid.");
        }

        using var http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        // The token is trimmed before use, so a value with surrounding whitespace still forms a
        // valid Bearer header.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        }

        // Sends a body of the form {"url": "..."} with the product URL trimmed; the server turns
        // that page into a draft.
        using var response = await http.PostAsJsonAsync("/api/v1/products/import-url", new { url = productUrl.Trim() }, JsonOpts, cancellationToken).ConfigureAwait(false);
        // The body is read once as a string so the same text can be searched for an error on
        // failure and deserialized on success.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The server's "error" field wins, then its "message" field; with neither, a 404 gives
            // "Import failed: 404". Unlike EnsureOkAsync, no revoked-session or device-limit check
            // runs here.
            throw new InvalidOperationException(ParseAuthError(body) ?? $"Import failed: {(int)response.StatusCode}");
        }

        // A literal JSON null body deserializes to null and becomes the "empty body" error; a
        // non-JSON body makes Deserialize throw JsonException, which reaches the caller.
        return JsonSerializer.Deserialize<ApiProductImportDraft>(body, JsonOpts)
               ?? throw new InvalidOperationException("Import returned empty body.");
    }

    /// <summary>
    /// Builds a signed-in session in a fixed order: version check, then either token validation or
    /// password login, then /auth/me, workspace billing, and license validation. A non-blank
    /// accessToken selects the token branch; otherwise email and password are required. The billing
    /// and license steps swallow their own failures, so they only refine default values.
    /// </summary>
    private async Task<ApiBackendSession> ConnectCoreAsync(
        string baseUrl,
        string? email,
        string? password,
        string? accessToken,
        string deviceId,
        string appVersion,
        CancellationToken cancellationToken,
        ApiDeviceLogin? device)
    {
        // Checked before any network call; email and password are checked later, and only when no
        // token was given.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);

        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException("Backend URL is invalid.");
        }

        // One client serves the whole sequence, so the Authorization header set in either branch
        // is carried by the /auth/me, billing and license calls that follow. Each request gets its
        // own 20 s timeout.
        using var http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(20) };

        ApiSystemInfo system;
        try
        {
            // The version endpoint needs no token and runs first, so an unreachable or wrong URL
            // is reported before credentials are involved. GetFromJsonAsync also throws
            // HttpRequestException on a non-success status, which lands in the handler below.
            system = await http.GetFromJsonAsync<ApiSystemInfo>("/api/v1/system/version", JsonOpts, cancellationToken).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("Backend did not return system information.");
        }
        catch (HttpRequestException ex)
        {
            // Network and non-success failures are rewrapped with the resolved base URL in the
            // message, keeping the original as the inner exception.
            throw new InvalidOperationException(
                $"Cannot reach API at {baseUri}. Is WelroVex.Api running? ({ex.Message})", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException that the caller did not ask for comes from the HttpClient
            // timeout and is reported as such; a real caller cancellation skips this filter and
            // propagates unchanged.
            throw new InvalidOperationException($"API timeout contacting {baseUri}.", ex);
        }

        string token;
        ApiAuthUser user;

        // Token branch: the stored token is checked against /auth/me before it is used for
        // anything else.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            token = accessToken.Trim();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var meResponse = await http.GetAsync("/api/v1/auth/me", cancellationToken).ConfigureAwait(false);
            // Runs before the status check so a revoked session becomes ApiSessionRevokedException
            // rather than the generic "Session expired" message below.
            ThrowIfRevoked(meResponse);
            if (!meResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("Session expired. Please sign in again.");
            }

            // A JSON null body is treated the same as a rejected token.
            var meResult = await meResponse.Content.ReadFromJsonAsync<ApiMeResponse>(JsonOpts, cancellationToken).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("Session expired. Please sign in again.");
            user = meResult.User;
        }
        else
        {
            // Password branch only; a null or blank value throws ArgumentException here, after the
            // version check has already succeeded.
            ArgumentException.ThrowIfNullOrWhiteSpace(email);
            ArgumentException.ThrowIfNullOrWhiteSpace(password);

            // The email is trimmed but the password is sent exactly as typed. With no device
            // options, deviceName and revokeDeviceIds are null and force is false.
            var loginRequest = new
            {
                email = email.Trim(),
                password,
                deviceId,
                deviceName = device?.DeviceName,
                revokeDeviceIds = device?.RevokeDeviceIds,
                force = device?.Force ?? false,
            };

            using var response = await http.PostAsJsonAsync("/api/v1/auth/login", loginRequest, JsonOpts, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Tried first so a SESSION_LIMIT or DEVICE_LIVE answer reaches the caller as a
                // typed exception carrying the device data, rather than as a plain message.
                ThrowIfDeviceError(body);
                throw new InvalidOperationException(ParseAuthError(body) ?? $"Login failed: {(int)response.StatusCode}");
            }

            // A JSON null body is reported as an empty login; non-JSON throws JsonException.
            var login = JsonSerializer.Deserialize<ApiAuthLoginResult>(body, JsonOpts)
                        ?? throw new InvalidOperationException("Login returned empty body.");
            token = login.Token;
            user = login.User;
            // Set only after login succeeds, because the login request itself must go out without
            // a Bearer header.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // Runs on both branches, so the token branch reads /auth/me twice. GetFromJsonAsync throws
        // HttpRequestException on a non-success status, and that is not caught here, so a failure
        // aborts the whole connect.
        var me = await http.GetFromJsonAsync<ApiMeResponse>("/api/v1/auth/me", JsonOpts, cancellationToken).ConfigureAwait(false);
        // A null answer counts as no password change needed. When a change is required, no session
        // is built; the exception carries the token instead.
        if (me?.MustChangePassword == true)
        {
            throw new ApiPasswordChangeRequiredException(token);
        }

        // Missing role or permission lists become empty lists, so the session never holds null for
        // them.
        var roles = me?.Roles?.ToList() ?? new List<string>();
        var permissions = me?.Permissions?.ToList() ?? new List<string>();

        // Without an active workspace the id is "", and that empty string is what the license
        // request sends as workspaceId.
        var workspaceId = me?.ActiveWorkspaceId?.ToString() ?? "";
        // Fallback values used when billing and license both fail: plan "free" and no credits.
        var planCode = "free";
        var credits = 0;
        // 0 means no storage cap; it stays when the workspace has no billing row yet.
        var storageLimit = 0L;
        // Two grace dates are kept apart so the billing one can take priority when the session is
        // built.
        DateTimeOffset? graceUntil = null;
        DateTimeOffset? licenseGraceUntil = null;
        // At least one device is always allowed, both as the default and after clamping the
        // billing value.
        var maxDevices = 1;
        var devicesInUse = 0;
        var planStatus = "active";
        // Set once the workspace's own /billing/workspace row has been read. The /license/validate
        // answer below then no longer overrides the plan or the credit balance.
        var workspaceBillingLoaded = false;
        // Stays empty unless license validation succeeds.
        IReadOnlyList<string> enabledFeatures = Array.Empty<string>();
        // Workspace billing is only fetched when /auth/me named an active workspace.
        if (me?.ActiveWorkspaceId is { } wsId)
        {
            try
            {
                // Any failure here, including a non-success status (which GetFromJsonAsync throws
                // on), is swallowed below and leaves all defaults in place.
                var billing = await http.GetFromJsonAsync<ApiWorkspaceBilling>(
                    $"/api/v1/billing/workspace/{wsId}",
                    JsonOpts,
                    cancellationToken).ConfigureAwait(false);
                if (billing is not null)
                {
                    // The effective plan code wins over the stored one; PlanCode is used only when
                    // EffectivePlanCode is null.
                    planCode = billing.EffectivePlanCode ?? billing.PlanCode;
                    credits = billing.CreditBalance;
                    storageLimit = billing.StorageLimitBytes;
                    // Clamps the device cap to at least 1: a billing value of 0 or -3 becomes 1,
                    // while 3 stays 3.
                    maxDevices = Math.Max(1, billing.MaxDevices);
                    devicesInUse = billing.DevicesInUse;
                    // A null plan status is reported as "active".
                    planStatus = billing.PlanStatus ?? "active";
                    workspaceBillingLoaded = true;
                    // Only a present grace date is copied; a null keeps graceUntil null so the
                    // license grace date can fill it later.
                    if (billing.GraceUntil is { } grace)
                    {
                        graceUntil = grace;
                    }
                }
            }
            catch
            {
                // keep defaults
            }
        }

        try
        {
            // Runs whether or not billing was loaded; the request record is written as deviceId,
            // appVersion and workspaceId through the shared options.
            using var validateResponse = await http.PostAsJsonAsync(
                "/api/v1/license/validate",
                new ValidateLicenseRequest(deviceId, appVersion, workspaceId),
                JsonOpts,
                cancellationToken).ConfigureAwait(false);
            // A non-success answer is ignored, leaving the billing values or the defaults
            // unchanged.
            if (validateResponse.IsSuccessStatusCode)
            {
                var info = await validateResponse.Content.ReadFromJsonAsync<ApiLicenseInfo>(JsonOpts, cancellationToken).ConfigureAwait(false);
                if (info is not null)
                {
                    // Always taken from the license answer; the session uses it only when billing
                    // gave no grace date.
                    licenseGraceUntil = info.GraceUntil;
                    // Features come only from the license answer and replace the empty default
                    // wholesale.
                    enabledFeatures = info.EnabledFeatures;
                    // Billing is the authority for credits: the license count is used only when no
                    // billing row was read.
                    if (!workspaceBillingLoaded)
                    {
                        credits = info.Credits;
                    }
                    // A billing limit of 0 or below, or no billing row at all, lets the license
                    // limit fill in. For example, billing 0 and license 5368709120 gives
                    // 5368709120; a billing value of 1073741824 is kept.
                    if (storageLimit <= 0)
                    {
                        storageLimit = info.LibraryStorageLimitBytes;
                    }
                    // The plan follows the same rule as credits: only without a billing row may
                    // the license set it.
                    if (!workspaceBillingLoaded)
                    {
                        // Only a blank or "free" plan is replaced, and a blank license plan keeps
                        // the current value; e.g. license "pro" turns "free" into "pro", license
                        // "" leaves "free".
                        if (string.IsNullOrWhiteSpace(planCode) || planCode == "free")
                        {
                            planCode = string.IsNullOrWhiteSpace(info.Plan) ? planCode : info.Plan;
                        }
                    }
                }
            }
        }
        catch
        {
            // keep defaults
        }

        // Merges everything gathered above. Email falls back from the server's value to the typed
        // email to "", so the token branch yields "" when the server sends none. GraceUntil
        // prefers billing over license: billing null and license set gives the license date.
        // UserId is the user id as a string.
        return new ApiBackendSession(
            Email: user.Email ?? email ?? "",
            BaseUri: baseUri,
            ApiVersion: system.Version,
            Environment: system.Environment,
            Plan: planCode,
            Credits: credits,
            GraceUntil: graceUntil ?? licenseGraceUntil,
            EnabledFeatures: enabledFeatures,
            AccessToken: token,
            UserId: user.Id.ToString(),
            WorkspaceId: workspaceId,
            Roles: roles,
            Permissions: permissions,
            StorageLimitBytes: storageLimit,
            MaxDevices: maxDevices,
            DevicesInUse: devicesInUse,
            PlanStatus: planStatus,
            StaffRole: me?.StaffRole,
            StaffPermissions: me?.StaffPermissions,
            StaffCreditDailyLimit: me?.StaffCreditDailyLimit,
            StaffCreditsUsedToday: me?.StaffCreditsUsedToday);
    }

    // ---- Device sessions ----

    /// <summary>Heartbeat / second-device check (<c>POST /api/v1/auth/session/heartbeat</c>).</summary>
    public async Task<ApiSessionHeartbeat> HeartbeatAsync(string baseUrl, string accessToken, bool isLive, string? deviceName, CancellationToken cancellationToken = default)
    {
        // Each heartbeat sends whether this device is live, its display name and a fixed app
        // version string. The result goes through ReadOrThrowAsync, so a revoked session surfaces
        // here as ApiSessionRevokedException.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        var payload = new { isLive, deviceName, appVersion = "0.2.0-studio" };
        using var response = await http.PostAsJsonAsync("/api/v1/auth/session/heartbeat", payload, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiSessionHeartbeat>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Devices signed in on the current account (<c>GET /api/v1/auth/sessions</c>).</summary>
    public async Task<ApiDeviceList> ListDevicesAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        // Lists the account's signed-in devices; errors follow the EnsureOkAsync rules.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync("/api/v1/auth/sessions", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiDeviceList>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sign a device out (<c>POST /api/v1/auth/sessions/revoke</c>). <paramref name="force"/> = streaming-PC override.</summary>
    public async Task RevokeDeviceAsync(string baseUrl, string accessToken, string deviceId, bool force, CancellationToken cancellationToken = default)
    {
        // The body carries the device id and the force flag; success returns nothing and any
        // failure throws through EnsureOkAsync.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        var payload = new { deviceId, force };
        using var response = await http.PostAsJsonAsync("/api/v1/auth/sessions/revoke", payload, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Current user + their staff/owner credit state (<c>GET /api/v1/auth/me</c>) — used by Profile.</summary>
    public async Task<ApiMeResponse?> GetMeAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        // Returns null instead of throwing on a non-success status, a network error, a timeout or
        // unreadable JSON. Invalid URLs still throw, because CreateAuthed runs inside the try but
        // its InvalidOperationException is not in the filter. A revoked-session 401 also returns
        // null, since this path skips ThrowIfRevoked.
        try
        {
            using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(10));
            using var response = await http.GetAsync("/api/v1/auth/me", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadFromJsonAsync<ApiMeResponse>(JsonOpts, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Change the account password (<c>POST /api/v1/auth/password/change</c>).</summary>
    public async Task ChangePasswordAsync(string baseUrl, string accessToken, string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        // Both passwords are sent as given; a rejection is thrown with the server's error or
        // message text.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        var payload = new { currentPassword, newPassword };
        using var response = await http.PostAsJsonAsync("/api/v1/auth/password/change", payload, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Revoke every device including this one (<c>POST /api/v1/auth/logout-all</c>).</summary>
    public async Task LogoutAllAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        // Posts with no body; any non-success answer throws through EnsureOkAsync.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.PostAsync("/api/v1/auth/logout-all", null, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Admin workspace search, capped at 30 results.
    /// </summary>
    public async Task<IReadOnlyList<ApiAdminWorkspace>> AdminSearchWorkspacesAsync(string baseUrl, string accessToken, string? query, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // The query is trimmed and escaped and added only when non-blank; e.g. "an shop" gives
        // "?take=30&q=an%20shop".
        var q = "/api/v1/admin/workspaces?take=30" + (string.IsNullOrWhiteSpace(query) ? "" : "&q=" + Uri.EscapeDataString(query!.Trim()));
        using var response = await http.GetAsync(q, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<List<ApiAdminWorkspace>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiWorkspaceLimitOverride> AdminGetWorkspaceLimitsAsync(string baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync($"/api/v1/admin/workspaces/{workspaceId}/limits", cancellationToken).ConfigureAwait(false);
        // The server wraps the limits in an object with an override property; only that inner
        // value is returned.
        return (await ReadOrThrowAsync<AdminLimitsEnvelope>(response, cancellationToken).ConfigureAwait(false)).Override;
    }

    public async Task AdminSetWorkspaceLimitsAsync(string baseUrl, string accessToken, Guid workspaceId, ApiSetWorkspaceLimits limits, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // PUT replaces the workspace's limit override with the given values.
        using var response = await http.PutAsJsonAsync($"/api/v1/admin/workspaces/{workspaceId}/limits", limits, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiDeviceList> AdminListWorkspaceDevicesAsync(string baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync($"/api/v1/admin/workspaces/{workspaceId}/devices", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiDeviceList>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same body as RevokeDeviceAsync, but aimed at one workspace's devices through the admin
    /// route.
    /// </summary>
    public async Task AdminRevokeWorkspaceDeviceAsync(string baseUrl, string accessToken, Guid workspaceId, string deviceId, bool force, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        var payload = new { deviceId, force };
        using var response = await http.PostAsJsonAsync($"/api/v1/admin/workspaces/{workspaceId}/devices/revoke", payload, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ApiSku>> ListSkusAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        // SKU listing is public: the header CreateAuthed adds is cleared on the next line, so the
        // request carries no Authorization header.
        using var http = CreateAuthed(baseUrl, "", TimeSpan.FromSeconds(15));
        http.DefaultRequestHeaders.Authorization = null;
        using var response = await http.GetAsync("/api/v1/billing/skus", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<List<ApiSku>>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the AI status for the signed-in account.
    /// </summary>
    public async Task<ApiAiStatus> GetAiStatusAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync("/api/v1/ai/status", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiAiStatus>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiAiProductExtract> AiExtractProductAsync(string baseUrl, string accessToken, Guid workspaceId,
        string url, string pageText, IReadOnlyList<ApiAiImage> images, string? industryCode = null, CancellationToken cancellationToken = default)
    {
        // 120 s timeout because extraction runs a model over the page text and images in one
        // request; the body sends workspaceId, url, pageText, images and industryCode.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(120));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/product-extract",
            new { workspaceId, url, pageText, images, industryCode }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiAiProductExtract>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiAiLiveRoomPlan> AiPlanLiveRoomAsync(string baseUrl, string accessToken, Guid workspaceId,
        ApiAiProductFacts product, string tone, int durationMinutes, string? notes,
        IReadOnlyList<Guid>? productIds = null, CancellationToken cancellationToken = default)
    {
        // Also 120 s; the plan is built from the product facts, tone, length and optional product
        // ids in one call.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(120));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/live-room-plan",
            new { workspaceId, product, tone, durationMinutes, notes, productIds }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiAiLiveRoomPlan>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ApiAiVoice>> GetAiVoicesAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        // With local TTS enabled the voice list comes only from the local machine; a failure there
        // is thrown and, unlike synthesis, never falls back to the cloud.
        if (LocalTts.Enabled)
        {
            try { return await LocalTts.GetVoicesAsync(cancellationToken).ConfigureAwait(false); }
            // A cancelled request is not a local-TTS failure.
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested) { throw LocalTts.AsFailure(ex); }
        }
        // Reached only when local TTS is disabled.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync("/api/v1/ai/tts/voices", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<List<ApiAiVoice>>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Catalogue voice id → the voice's sample audio. Comes from the local TTS machine while it
    /// is enabled, otherwise from the server.
    /// </summary>
    public async Task<byte[]?> GetAiVoiceSampleAsync(string baseUrl, string accessToken, string code, CancellationToken cancellationToken = default)
    {
        if (LocalTts.Enabled)
        {
            try { return await LocalTts.GetVoiceSampleAsync(code, cancellationToken).ConfigureAwait(false); }
            // A cancelled request is not a local-TTS failure.
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested) { throw LocalTts.AsFailure(ex); }
        }
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(60));
        // The voice code is escaped into the path segment, so a code with "/" or spaces stays one
        // segment.
        using var response = await http.GetAsync($"/api/v1/ai/tts/voices/{Uri.EscapeDataString(code)}/sample", cancellationToken).ConfigureAwait(false);
        // On failure ReadOrThrowAsync is used only for its EnsureOkAsync step, which always throws
        // for a non-success status; the JSON it would read is never used.
        if (!response.IsSuccessStatusCode)
        {
            await ReadOrThrowAsync<System.Text.Json.JsonElement>(response, cancellationToken).ConfigureAwait(false);
        }
        // On success the raw audio bytes are returned; an empty body gives an empty array.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiHostReply> AiHostReplyAsync(string baseUrl, string accessToken, Guid workspaceId,
        string comment, string? author, IReadOnlyList<Guid>? productIds, Guid? productId, IReadOnlyList<ApiHostKnowledgeNote>? notes,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ApiHostPriceOverride>? prices = null,
        int? maxChars = null,
        string? productLanguage = null,
        string? replyLanguage = null)
    {
        // 45 s timeout; the body carries the comment, its author, the product scope, notes,
        // optional price overrides, a reply length cap and languages.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(45));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/host-reply",
            new { workspaceId, comment, author, productIds, productId, notes, prices, maxChars, productLanguage, replyLanguage }, JsonOpts, cancellationToken).ConfigureAwait(false);
        // The body is read as text so the credit markers can be searched for in it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Credit errors get their own Vietnamese messages instead of the raw HTTP status:
            // the staff daily cap and an empty credit pool are told apart.
            if (body.Contains("STAFF_CREDIT_LIMIT", StringComparison.Ordinal))
                throw new InvalidOperationException(StaffCreditLimitMessage);
            // The staff cap is tested first, so a body containing both markers shows the staff
            // message. Both are plain substring tests on the raw body, not parsed JSON fields.
            if (body.Contains("INSUFFICIENT_CREDITS", StringComparison.Ordinal))
                throw new InvalidOperationException("Không đủ credit cho AI trả lời.");
            // Any other failure shows only the status code. This path does not go through
            // EnsureOkAsync, so a revoked session or device error also ends here as this
            // status-only message.
            throw new InvalidOperationException($"AI trả lời lỗi ({(int)response.StatusCode}).");
        }
        // A JSON null body becomes the empty-reply error; non-JSON throws JsonException.
        return JsonSerializer.Deserialize<ApiHostReply>(body, JsonOpts)
               ?? throw new InvalidOperationException("AI trả lời: phản hồi rỗng.");
    }

    /// <summary>
    /// Classify one viewer comment for the routing lanes: who the question targets, what kind
    /// of message it is, and whether a live host must look at it. Server-side and metered.
    /// </summary>
    public async Task<ApiCommentRoute> AiCommentRouteAsync(string baseUrl, string accessToken, Guid workspaceId,
        string comment, IReadOnlyList<Guid>? productIds, Guid? onAirProductId, string language,
        CancellationToken cancellationToken = default, string? productLanguage = null)
    {
        // 20 s timeout; the request names the on-air product and the reply language alongside the
        // product scope.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/comment-route",
            new { workspaceId, comment, productIds, onAirProductId, language, productLanguage },
            JsonOpts, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Same marker order as AiHostReplyAsync: the staff cap is tested first, then the empty
            // credit pool, then the status-only message.
            if (body.Contains("STAFF_CREDIT_LIMIT", StringComparison.Ordinal))
                throw new InvalidOperationException(StaffCreditLimitMessage);
            if (body.Contains("INSUFFICIENT_CREDITS", StringComparison.Ordinal))
                throw new InvalidOperationException("Không đủ credit cho AI phân loại comment.");
            throw new InvalidOperationException($"AI phân loại comment lỗi ({(int)response.StatusCode}).");
        }
        // A JSON null body becomes the empty-reply error.
        return JsonSerializer.Deserialize<ApiCommentRoute>(body, JsonOpts)
               ?? throw new InvalidOperationException("AI phân loại comment: phản hồi rỗng.");
    }

    /// <summary>
    /// Fill the Script Lines table to <paramref name="count"/> rows for the on-air product.
    /// One metered AI call per press.
    /// </summary>
    public async Task<ApiAiScriptLines> AiGenerateScriptLinesAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid? productId, int count, string language, string? notes, IReadOnlyList<string>? existing,
        CancellationToken cancellationToken = default)
    {
        // 90 s timeout; existing lines are sent so the server can work from them, and count is
        // passed through unchanged.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(90));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/script-lines",
            new { workspaceId, productId, count, language, notes, existing }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiAiScriptLines>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> FacebookConnectAsync(string baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        // @return escapes the C# keyword; the property is serialized as "return": true alongside
        // workspaceId.
        using var response = await http.PostAsJsonAsync("/api/v1/integrations/facebook/connect", new { workspaceId, @return = true }, JsonOpts, cancellationToken).ConfigureAwait(false);
        // The server answers with an object holding authUrl; only that URL string is returned.
        var auth = await ReadOrThrowAsync<FacebookAuthUrl>(response, cancellationToken).ConfigureAwait(false);
        return auth.AuthUrl;
    }

    public async Task<ApiFacebookPages> FacebookListPagesAsync(string baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        // The workspace id travels in the query string rather than the body for this GET.
        using var response = await http.GetAsync($"/api/v1/integrations/facebook/pages?workspaceId={workspaceId}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiFacebookPages>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 45 s timeout; creating a live stream on a page takes the page row id in the path and title
    /// and description in the body.
    /// </summary>
    public async Task<ApiFacebookLiveStream> FacebookCreateLiveAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid pageRowId, string title, string? description, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(45));
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/facebook/pages/{pageRowId}/live",
            new { workspaceId, title, description }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiFacebookLiveStream>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiFacebookComments> FacebookGetCommentsAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, string? after, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // The after cursor is added only when non-blank and is escaped; with none, the first page
        // of comments is read.
        var q = string.IsNullOrWhiteSpace(after) ? "" : "&after=" + Uri.EscapeDataString(after);
        using var response = await http.GetAsync($"/api/v1/integrations/facebook/live/{liveId}/comments?workspaceId={workspaceId}{q}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiFacebookComments>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Domain.Broadcast.PlatformPolicy>> GetPlatformPoliciesAsync(string baseUrl, string accessToken,
        string region, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        // The region is escaped into the query, so a value with spaces or "&" cannot split the
        // query string.
        using var response = await http.GetAsync($"/api/v1/platform-policies?region={Uri.EscapeDataString(region)}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<List<Domain.Broadcast.PlatformPolicy>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ApiPolicyAttestation>> GetPolicyApprovalsAsync(string baseUrl, string accessToken,
        Guid workspaceId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        // Lists the workspace's policy approvals; errors follow EnsureOkAsync.
        using var response = await http.GetAsync($"/api/v1/platform-policies/approvals?workspaceId={workspaceId}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<List<ApiPolicyAttestation>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task AttestPolicyAsync(string baseUrl, string accessToken, Guid workspaceId, string platform,
        string? region, string kind, int policyVersion, string? detail, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        // Records an attestation for one platform, optional region, kind and policy version;
        // success returns nothing.
        using var response = await http.PostAsJsonAsync("/api/v1/platform-policies/attestations",
            new { workspaceId, platform, region, kind, policyVersion, detail }, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task FacebookPostCommentAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId, string message,
        string? replyToCommentId = null, CancellationToken cancellationToken = default)
    {
        // replyToCommentId is optional; null is still sent as a JSON null.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/facebook/live/{liveId}/comments",
            new { workspaceId, message, replyToCommentId }, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task FacebookDisconnectPageAsync(string baseUrl, string accessToken, Guid workspaceId, Guid pageRowId,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // POST with no body; the workspace id goes in the query string.
        using var response = await http.PostAsync($"/api/v1/integrations/facebook/pages/{pageRowId}/disconnect?workspaceId={workspaceId}", null, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiShopeeShops> ShopeeListShopsAsync(string baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        // Lists the Shopee shops connected to the workspace.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync($"/api/v1/integrations/shopee/shops?workspaceId={workspaceId}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiShopeeShops>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> ShopeeConnectAsync(string baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.PostAsJsonAsync("/api/v1/integrations/shopee/connect", new { workspaceId }, JsonOpts, cancellationToken).ConfigureAwait(false);
        // Shopee's connect answer has the same authUrl shape, so it reuses FacebookAuthUrl.
        var auth = await ReadOrThrowAsync<FacebookAuthUrl>(response, cancellationToken).ConfigureAwait(false);
        return auth.AuthUrl;
    }

    public async Task ShopeeDisconnectShopAsync(string baseUrl, string accessToken, Guid workspaceId, Guid shopRowId,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // Same shape as the Facebook page disconnect: no body, workspace id in the query.
        using var response = await http.PostAsync($"/api/v1/integrations/shopee/shops/{shopRowId}/disconnect?workspaceId={workspaceId}", null, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiShopeeProductSyncResult> ShopeeSyncProductsAsync(string baseUrl, string accessToken, Guid workspaceId, Guid shopRowId,
        CancellationToken cancellationToken = default)
    {
        // Three-minute timeout, because the server syncs the shop's whole catalogue within this
        // one request.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromMinutes(3));
        using var response = await http.PostAsync($"/api/v1/integrations/shopee/shops/{shopRowId}/products/sync?workspaceId={workspaceId}", null, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiShopeeProductSyncResult>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiShopeeLiveSession> ShopeeCreateLiveAsync(string baseUrl, string accessToken, Guid workspaceId, Guid shopRowId,
        string title, string? description, string? coverImageBase64, bool isTest = false, CancellationToken cancellationToken = default)
    {
        // 60 s timeout; the cover image travels as a base64 string inside the JSON body, and
        // isTest defaults to false.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(60));
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/shopee/shops/{shopRowId}/live",
            new { workspaceId, title, description, coverImageBase64, isTest }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiShopeeLiveSession>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiShopeeLiveStream> ShopeeGetStreamAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default)
    {
        // Reads the stream details for a created live session.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(30));
        using var response = await http.GetAsync($"/api/v1/integrations/shopee/live/{liveId}/stream?workspaceId={workspaceId}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiShopeeLiveStream>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiShopeeLiveSession> ShopeeGetLiveStatusAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default)
    {
        // Reads the current status of a live session.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync($"/api/v1/integrations/shopee/live/{liveId}/status?workspaceId={workspaceId}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiShopeeLiveSession>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiShopeeLiveSession> ShopeeStartLiveAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        bool aiHost = true, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(30));
        // aiHost defaults to true and is sent in the body with the workspace id.
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/shopee/live/{liveId}/start",
            new { workspaceId, aiHost }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiShopeeLiveSession>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task ShopeeEndLiveAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default)
    {
        // Ends a Shopee live session; success returns nothing.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/shopee/live/{liveId}/end",
            new { workspaceId }, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiShopeeComments> ShopeeGetCommentsAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        int offset, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // Negative offsets are clamped to 0, so -5 requests from the start.
        using var response = await http.GetAsync($"/api/v1/integrations/shopee/live/{liveId}/comments?workspaceId={workspaceId}&offset={Math.Max(0, offset)}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiShopeeComments>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task ShopeePostCommentAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId, string content,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // Posts a comment with the given content into the live session.
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/shopee/live/{liveId}/comments",
            new { workspaceId, content }, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task ShopeeAddItemsAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        IReadOnlyList<ApiShopeeLiveItemRef> items, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(30));
        // Adds the given item references to the live session in one request.
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/shopee/live/{liveId}/items",
            new { workspaceId, items }, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task ShopeeShowItemAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId, long shopId, long itemId,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // Highlights one item on the live stream, identified by its shop id and item id.
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/shopee/live/{liveId}/show-item",
            new { workspaceId, shopId, itemId }, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an untyped JSON value, for metrics whose shape this client does not model.
    /// </summary>
    public async Task<JsonElement> ShopeeGetMetricAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync($"/api/v1/integrations/shopee/live/{liveId}/metric?workspaceId={workspaceId}", cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
        // Clone copies the root so it outlives the JsonDocument disposed when the method returns;
        // without it, reading the returned element would throw ObjectDisposedException.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Unlike ShopeeGetMetricAsync, this returns the JsonDocument itself, which is not disposed
    /// here; the caller owns it and must dispose it.
    /// </summary>
    public async Task<JsonDocument> ShopeePollMetricsAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        using var response = await http.PostAsync($"/api/v1/integrations/shopee/live/{liveId}/metric/poll?workspaceId={workspaceId}",
            null, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
    }

    public async Task FacebookEndLiveAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default)
    {
        // Ends a Facebook live session; any non-success throws through EnsureOkAsync.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        using var response = await http.PostAsJsonAsync($"/api/v1/integrations/facebook/live/{liveId}/end",
            new { workspaceId }, JsonOpts, cancellationToken).ConfigureAwait(false);
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same dispatch shape as <see cref="AiSynthesizeSpeechAsync"/>: while TTS is pinned local
    /// this renders on this machine. Falls back to the cloud on a local fault only when
    /// <see cref="LocalTts.FallbackToCloud"/> is on and the lines are not script lines.
    /// </summary>
    public async Task<ApiAiSpeechBatch> AiSynthesizeSpeechBatchAsync(string baseUrl, string accessToken, Guid workspaceId,
        IReadOnlyList<string> texts, string? voice, double speed, CancellationToken cancellationToken = default,
        string? purpose = null, string? language = null)
    {
        // With local TTS enabled the batch renders on this machine when it is up; the cloud call
        // below is reached only after the fallback checks pass.
        if (LocalTts.Enabled)
        {
            if (LocalTts.IsDown)
            {
                // Known broken — don't pay a fresh timeout per call. The watchdog re-checks
                // the machine every 30 s, so service comes back on its own.
                if (!UseCloudAfterLocalFailure(purpose)) throw new LocalTtsException("UNAVAILABLE",
                    "TTS máy này đang không hoạt động (Studio kiểm tra lại mỗi 30 giây).");
                // Tells LocalTts that this line is going to the server before the cloud call is
                // made.
                LocalTts.CountServerLine(purpose);
            }
            else
            {
                // A successful local render returns at once and skips the cloud entirely.
                try { return await LocalTts.SynthesizeBatchAsync(texts, voice, speed, purpose, language, cancellationToken).ConfigureAwait(false); }
                // Only a real failure marks the machine down, never a cancelled request.
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // The exception is converted once and used both to mark the machine down and
                    // as the error thrown when the cloud is not allowed.
                    var local = LocalTts.AsFailure(ex);
                    LocalTts.MarkDown(local);
                    if (!UseCloudAfterLocalFailure(purpose)) throw local;
                    LocalTts.CountServerLine(purpose);
                    // Fall through to the regular cloud call below — same request, same output.
                }
            }
        }

        // 240 s timeout, the longest of the speech calls, because all texts are rendered in one
        // request.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(240));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/tts/batch",
            new { workspaceId, texts, voice, speed, purpose, language }, JsonOpts, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only a top-level "error" string is used; a missing property or a non-JSON body is
            // swallowed. For example, {"error":"QUOTA"} gives "QUOTA", while an HTML 502 page
            // gives "TTS batch failed (502)".
            string? err = null;
            try { err = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString(); }
            catch { /* body not JSON */ }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(err) ? $"TTS batch failed ({(int)response.StatusCode})" : err);
        }
        // A JSON null body becomes the empty-response error.
        return JsonSerializer.Deserialize<ApiAiSpeechBatch>(body, JsonOpts)
               ?? throw new InvalidOperationException("TTS batch: empty response");
    }

    /// <summary>
    /// When local TTS is pinned, synthesis renders on this machine instead of the cloud.
    /// <para>
    /// If that render faults, the machine is marked down. The cloud then takes the line only
    /// when <see cref="LocalTts.FallbackToCloud"/> is on and the line is not a <c>script</c> line;
    /// otherwise the local failure is thrown.
    /// </para>
    /// </summary>
    public async Task<ApiAiSpeech> AiSynthesizeSpeechAsync(string baseUrl, string accessToken, Guid workspaceId, string text, string? voice, double speed, CancellationToken cancellationToken = default,
        string? purpose = null, string? language = null)
    {
        // Same local-first dispatch as the batch method, for a single line of text.
        if (LocalTts.Enabled)
        {
            if (LocalTts.IsDown)
            {
                // Known broken — don't pay a fresh timeout per call. The watchdog re-checks
                // the machine every 30 s, so service comes back on its own.
                if (!UseCloudAfterLocalFailure(purpose)) throw new LocalTtsException("UNAVAILABLE",
                    "TTS máy này đang không hoạt động (Studio kiểm tra lại mỗi 30 giây).");
                LocalTts.CountServerLine(purpose);
            }
            else
            {
                // A successful local render returns without contacting the server.
                try { return await LocalTts.SynthesizeAsync(text, voice, speed, purpose, language, cancellationToken).ConfigureAwait(false); }
                // Only a real failure marks the machine down, never a cancelled request.
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    var local = LocalTts.AsFailure(ex);
                    LocalTts.MarkDown(local);
                    if (!UseCloudAfterLocalFailure(purpose)) throw local;
                    LocalTts.CountServerLine(purpose);
                    // Fall through to the regular cloud call below — same request, same output.
                }
            }
        }

        // Lines without a purpose get 120 s; lines with a purpose get 200 s.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(purpose is null ? 120 : 200));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/tts",
            new { workspaceId, text, voice, speed, purpose, language }, JsonOpts, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            await ReadOrThrowAsync<System.Text.Json.JsonElement>(response, cancellationToken).ConfigureAwait(false); // throws with the server's message
        }
        // The audio is the raw response body; the metadata comes from response headers.
        var audio = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // Only the first X-From-Cache value counts, and only the exact text "true"; "True" or a
        // missing header gives false.
        var fromCache = response.Headers.TryGetValues("X-From-Cache", out var values)
                        && values.FirstOrDefault() == "true";
        // Duration, credits charged and credit balance come from headers and default to 0 when
        // missing or not numeric, so a server without those headers still yields a usable result.
        return new ApiAiSpeech(audio, ReadLongHeader(response, "X-Tts-Duration-Ms"),
            (int)ReadLongHeader(response, "X-Credits-Charged"), (int)ReadLongHeader(response, "X-Credit-Balance"),
            fromCache);
    }

    /// <summary>
    /// Whether a local-TTS failure may be handed to the cloud. Script lines never may.
    /// </summary>
    private static bool UseCloudAfterLocalFailure(string? purpose) =>
        LocalTts.FallbackToCloud && purpose != "script";

    public async Task<IReadOnlyList<ApiIndustryProfile>> GetIndustryProfilesAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        // Reads the industry profiles used by AI product extraction.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync("/api/v1/ai/industry-profiles", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<List<ApiIndustryProfile>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiWorkspaceProductPage> ListWorkspaceProductsAsync(string baseUrl, string accessToken, Guid workspaceId,
        string? query, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        var q = string.IsNullOrWhiteSpace(query) ? "" : "&q=" + Uri.EscapeDataString(query!.Trim());
        // One request asks for up to 1000 products; the optional query is trimmed and escaped,
        // e.g. "red cup" gives "&q=red%20cup".
        using var response = await http.GetAsync($"/api/v1/workspaces/{workspaceId}/products?take=1000{q}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiWorkspaceProductPage>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiWorkspaceProduct> SaveWorkspaceProductAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid? id, ApiUpsertWorkspaceProduct product, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        HttpResponseMessage response;
        // A given id updates that product with PUT; no id creates a new one with POST, and both
        // answer with the saved product.
        if (id is { } existing)
            response = await http.PutAsJsonAsync($"/api/v1/workspaces/{workspaceId}/products/{existing}", product, JsonOpts, cancellationToken).ConfigureAwait(false);
        else
            response = await http.PostAsJsonAsync($"/api/v1/workspaces/{workspaceId}/products", product, JsonOpts, cancellationToken).ConfigureAwait(false);
        // The response is assigned in two branches, so it is disposed with a using statement after
        // the read instead of a using declaration.
        using (response)
            return await ReadOrThrowAsync<ApiWorkspaceProduct>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteWorkspaceProductAsync(string baseUrl, string accessToken, Guid workspaceId, Guid id, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.DeleteAsync($"/api/v1/workspaces/{workspaceId}/products/{id}", cancellationToken).ConfigureAwait(false);
        // The result is discarded; reading it as JSON means a successful delete must still return
        // a JSON body, since an empty body makes ReadFromJsonAsync throw JsonException.
        await ReadOrThrowAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]> DownloadProductImportTemplateAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(30));
        using var response = await http.GetAsync($"/api/v1/workspaces/{workspaceId}/products/import/template", cancellationToken).ConfigureAwait(false);
        // On success the template file's raw bytes are returned.
        await EnsureOkAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiProductImportPreview> PreviewProductImportAsync(string baseUrl, string accessToken, Guid workspaceId,
        byte[] file, string fileName, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(60));
        // Sends the workbook as a multipart form field named "file" with the xlsx content type,
        // whatever the file name says.
        using var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        form.Add(content, "file", fileName);
        using var response = await http.PostAsync($"/api/v1/workspaces/{workspaceId}/products/import/preview", form, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiProductImportPreview>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> UploadProductImageAsync(string baseUrl, string accessToken, Guid workspaceId, byte[] file,
        string fileName, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(60));
        using var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(file);
        // The content type comes from the lower-cased extension: "shot.PNG" gives image/png, and
        // any other or missing extension is sent as image/jpeg.
        content.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        });
        form.Add(content, "file", fileName);
        using var response = await http.PostAsync($"/api/v1/workspaces/{workspaceId}/products/images", form, cancellationToken).ConfigureAwait(false);
        // Only the stored image's URL is returned to the caller.
        return (await ReadOrThrowAsync<UploadedImage>(response, cancellationToken).ConfigureAwait(false)).Url;
    }

    public async Task<ApiProductTvc> UploadProductTvcAsync(string baseUrl, string accessToken, Guid workspaceId,
        string filePath, CancellationToken cancellationToken = default)
    {
        // 15-minute timeout for video uploads. The file is streamed from disk rather than loaded
        // into memory and stays open until the method returns.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromMinutes(15));
        using var form = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        var content = new StreamContent(stream);
        // Images and short videos are both accepted here; an unknown extension falls back to
        // image/jpeg.
        content.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            _ => "image/jpeg",
        });
        // Only the file name is sent, not its directory path.
        form.Add(content, "file", Path.GetFileName(filePath));
        using var response = await http.PostAsync($"/api/v1/workspaces/{workspaceId}/products/tvc", form, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiProductTvc>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiProductImportCommitResult> CommitProductImportAsync(string baseUrl, string accessToken, Guid workspaceId,
        IReadOnlyList<ApiUpsertWorkspaceProduct> items, CancellationToken cancellationToken = default)
    {
        // 120 s timeout, since all rows are committed in one request wrapped as {"items": [...]}.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(120));
        using var response = await http.PostAsJsonAsync($"/api/v1/workspaces/{workspaceId}/products/import/commit", new { items }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiProductImportCommitResult>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiAiGeneratedImage> AiGenerateImageAsync(string baseUrl, string accessToken, Guid workspaceId, string kind,
        ApiAiProductFacts product, string? idea, ApiAiImage? sourceImage, CancellationToken cancellationToken = default)
    {
        // 150 s timeout for image generation; the optional source image and idea are sent as
        // given.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(150));
        using var response = await http.PostAsJsonAsync("/api/v1/ai/live-room-image",
            new { workspaceId, kind, product, idea, sourceImage }, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiAiGeneratedImage>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ApiPlan>> ListPlansAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        // Plans are public: the header CreateAuthed adds is cleared on the next line, so the
        // request carries no Authorization header.
        using var http = CreateAuthed(baseUrl, "", TimeSpan.FromSeconds(15));
        http.DefaultRequestHeaders.Authorization = null;
        using var response = await http.GetAsync("/api/v1/billing/plans", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<List<ApiPlan>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiWorkspaceBilling> GetWorkspaceBillingAsync(string baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        // Reads the workspace's billing row; unlike the connect sequence, failures here are
        // thrown.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync($"/api/v1/billing/workspace/{workspaceId}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiWorkspaceBilling>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiCheckout> CheckoutAsync(string baseUrl, string accessToken, Guid workspaceId, string skuCode,
        int quantity = 1, CancellationToken cancellationToken = default, string? contactPhone = null)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // Quantity is clamped to at least 1, so 0 or -2 orders one unit. A blank phone becomes
        // JSON null; otherwise it is sent trimmed.
        var payload = new
        {
            workspaceId,
            skuCode,
            quantity = Math.Max(1, quantity),
            contactPhone = string.IsNullOrWhiteSpace(contactPhone) ? null : contactPhone.Trim(),
        };
        using var response = await http.PostAsJsonAsync("/api/v1/billing/checkout", payload, JsonOpts, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiCheckout>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ApiPromotionOffer>> ListPromotionsAsync(string baseUrl, string accessToken,
        Guid workspaceId, CancellationToken cancellationToken = default)
    {
        // Never throws for the listed exception types. An invalid URL, network failure, timeout,
        // bad JSON or API error all yield an empty offer list.
        try
        {
            using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
            using var response = await http.GetAsync($"/api/v1/billing/promotions?workspaceId={workspaceId}", cancellationToken).ConfigureAwait(false);
            // A non-success answer returns empty before EnsureOkAsync runs, so even a
            // revoked-session 401 gives no offers rather than an exception.
            if (!response.IsSuccessStatusCode) return Array.Empty<ApiPromotionOffer>();
            return await ReadOrThrowAsync<List<ApiPromotionOffer>>(response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // Promotions are optional: a missing endpoint or any error just means no offers.
            return Array.Empty<ApiPromotionOffer>();
        }
    }

    public async Task<ApiOrder> GetOrderAsync(string baseUrl, string accessToken, Guid orderId, CancellationToken cancellationToken = default)
    {
        // 10 s timeout for an order lookup.
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(10));
        using var response = await http.GetAsync($"/api/v1/billing/orders/{orderId}", cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiOrder>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiOrder> CancelOrderAsync(string baseUrl, string accessToken, Guid orderId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(15));
        // Posts with no body and returns the order as the server reports it after cancelling.
        using var response = await http.PostAsync($"/api/v1/billing/orders/{orderId}/cancel", null, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiOrder>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiOrder> SimulatePaymentAsync(string baseUrl, string accessToken, Guid orderId, CancellationToken cancellationToken = default)
    {
        using var http = CreateAuthed(baseUrl, accessToken, TimeSpan.FromSeconds(20));
        // Posts to the simulate-paid route and returns the updated order.
        using var response = await http.PostAsync($"/api/v1/billing/orders/{orderId}/simulate-paid", null, cancellationToken).ConfigureAwait(false);
        return await ReadOrThrowAsync<ApiOrder>(response, cancellationToken).ConfigureAwait(false);
    }

    // Reads a numeric response header; 0 when it is missing or not a number.
    internal static long ReadLongHeader(HttpResponseMessage r, string name) =>
        r.Headers.TryGetValues(name, out var vs) && long.TryParse(vs.FirstOrDefault(), out var n) ? n : 0;

    internal static HttpClient CreateAuthed(string baseUrl, string accessToken, TimeSpan timeout)
    {
        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException("Backend URL is invalid.");
        }

        return new HttpClient
        {
            BaseAddress = baseUri,
            Timeout = timeout,
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
        };
    }

    /// <summary>
    /// Passes the response through EnsureOkAsync first, so deserialization only ever sees a success
    /// body. A JSON null body becomes "Empty API response."
    /// </summary>
    private static async Task<T> ReadOrThrowAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await EnsureOkAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(JsonOpts, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Empty API response.");
    }

    /// <summary>
    /// Checks in a fixed order: a revoked-session 401 first, even before the success test; then a
    /// device-limit body; then a generic error. For example, 409 with
    /// {"error":"SESSION_LIMIT","maxDevices":2,"devices":[...]} throws ApiSessionLimitException(2,
    /// devices); 400 with {"message":"Bad sku"} throws "Bad sku"; 500 with an HTML page throws "API
    /// error 500".
    /// </summary>
    internal static async Task EnsureOkAsync(HttpResponseMessage response, CancellationToken ct)
    {
        ThrowIfRevoked(response);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        ThrowIfDeviceError(body);
        throw new InvalidOperationException(ParseAuthError(body) ?? $"API error {(int)response.StatusCode}");
    }

    /// <summary>Detect the server's "you were signed out" signal on a 401 and raise a typed
    /// <see cref="ApiSessionRevokedException"/> so the app routes to the sign-in page instead
    /// of surfacing a raw 401. Any other 401 is left to the caller.</summary>
    private static void ThrowIfRevoked(HttpResponseMessage response)
    {
        // Only a 401 can be a revocation; any other status returns at once.
        if (response.StatusCode != HttpStatusCode.Unauthorized) return;
        // SESSION_REVOKED must match one whole header value exactly (ordinal); a value that merely
        // contains the text does not count.
        if (!response.Headers.TryGetValues("X-Auth-Error", out var authErr)
            || !authErr.Contains("SESSION_REVOKED", StringComparer.Ordinal)) return;
        // The reason is the first X-Auth-Revoke-Reason value; without that header the exception
        // carries "revoked".
        string? reason = null;
        if (response.Headers.TryGetValues("X-Auth-Revoke-Reason", out var values))
        {
            reason = values.FirstOrDefault();
        }

        throw new ApiSessionRevokedException(reason ?? "revoked");
    }

    /// <summary>Parse a <c>SESSION_LIMIT</c> / <c>DEVICE_LIVE</c> payload and throw the matching
    /// typed exception so the UI can show the device manager instead of a raw error.</summary>
    private static void ThrowIfDeviceError(string body)
    {
        // Only JsonException is caught, so the typed exceptions thrown inside this try still reach
        // the caller. A non-JSON or empty body returns quietly.
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body without an "error" property, or with an error other than the two cases below,
            // returns without throwing.
            if (!doc.RootElement.TryGetProperty("error", out var err)) return;

            switch (err.GetString())
            {
                case "SESSION_LIMIT":
                {
                    // A missing maxDevices is reported as 1.
                    var max = doc.RootElement.TryGetProperty("maxDevices", out var m) ? m.GetInt32() : 1;
                    // The device list is parsed from the raw JSON; a missing or null list becomes
                    // empty.
                    var devices = doc.RootElement.TryGetProperty("devices", out var d)
                        ? JsonSerializer.Deserialize<List<ApiActiveDevice>>(d.GetRawText(), JsonOpts) ?? new List<ApiActiveDevice>()
                        : new List<ApiActiveDevice>();
                    throw new ApiSessionLimitException(max, devices);
                }

                case "DEVICE_LIVE":
                {
                    // Ids of the devices that are currently live; missing or null gives an empty
                    // list.
                    var live = doc.RootElement.TryGetProperty("liveDeviceIds", out var l)
                        ? JsonSerializer.Deserialize<List<string>>(l.GetRawText(), JsonOpts) ?? new List<string>()
                        : new List<string>();
                    throw new ApiDeviceLiveException(live);
                }
            }
        }
        catch (JsonException)
        {
            // Not a device error — fall through to the generic message.
        }
    }

    /// <summary>
    /// Returns the "error" field if present, else "message", else null. For example,
    /// {"error":"X","message":"Y"} gives "X". A JSON null error returns null, so callers fall back
    /// to their status-code message.
    /// </summary>
    private static string? ParseAuthError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                return err.GetString();
            }
            if (doc.RootElement.TryGetProperty("message", out var msg))
            {
                return msg.GetString();
            }
        }
        catch
        {
            // Non-JSON error body.
        }

        return null;
    }

    /// <summary>
    /// Private shape for {"authUrl": "..."}; read case-insensitively and reused by the Shopee
    /// connect call.
    /// </summary>
    private sealed record FacebookAuthUrl(string AuthUrl);

    /// <summary>
    /// Shape of the image upload answer; only Url is read.
    /// </summary>
    private sealed record UploadedImage(string Url);

    /// <summary>
    /// Envelope around the admin limit override; the Override property maps to the "override" JSON
    /// field.
    /// </summary>
    private sealed record AdminLimitsEnvelope(ApiWorkspaceLimitOverride Override);

    /// <summary>
    /// Body of the license validation request, written as deviceId, appVersion and workspaceId
    /// through the shared camelCase options.
    /// </summary>
    private sealed record ValidateLicenseRequest(
        string DeviceId,
        string AppVersion,
        string? WorkspaceId);

}
