/*
 * Drives WelroVexApiClient against FakeBackend's loopback server for the account calls made after
 * sign-in: each test registers canned responses by method and path, makes the client calls, then
 * checks the recorded requests (method, path, query, JSON body, Authorization header) and how
 * error statuses surface as exceptions.
 */
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>
/// The account jobs past sign-in, against the loopback backend: password and sign-out everywhere,
/// the account's devices, billing admin and the usage of the plan.
/// </summary>
public sealed class AccountApiTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own client.
    /// </summary>
    private readonly WelroVexApiClient _api = new();

    /// <summary>
    /// Builds one device entry in the shape the sessions endpoint returns, so a test only picks the
    /// id and the live and current flags.
    /// </summary>
    private static object Device(string id, bool live, bool current) => new
    {
        deviceId = id, deviceName = "PC " + id, lastSeenAt = DateTimeOffset.UtcNow, isLive = live,
        userId = FakeBackend.UserId, userEmail = "owner@shop.test", isCurrent = current,
    };

    [Fact]
    public async Task ChangePassword_SendsBothPasswords_ThenLogoutAllRevokesEverySession()
    {
        using var backend = new FakeBackend();
        backend.Server.On("POST", "/api/v1/auth/password/change", new FakeResponse(204));
        backend.Server.On("POST", "/api/v1/auth/logout-all", new FakeResponse(204));

        // The two calls are awaited in turn because the assertion below expects exactly this order
        // of requests.
        await _api.ChangePasswordAsync(backend.BaseUrl, FakeBackend.Token, "Old-pass1", "New-Pass-2025");
        await _api.LogoutAllAsync(backend.BaseUrl, FakeBackend.Token);

        // Calls holds each request as "METHOD path", in arrival order.
        Assert.Equal(new[] { "POST /api/v1/auth/password/change", "POST /api/v1/auth/logout-all" }, backend.Server.Calls);
        var change = backend.Server.Requests.First();
        Assert.Equal("Old-pass1", change.Json.GetProperty("currentPassword").GetString());
        Assert.Equal("New-Pass-2025", change.Json.GetProperty("newPassword").GetString());
        // Both requests must carry the same bearer token; a call without it fails here.
        Assert.All(backend.Server.Requests, r => Assert.Equal("Bearer " + FakeBackend.Token, r.Authorization));
    }

    /// <summary>The settings panel maps the server's code to its own text, so the code must arrive as the message.</summary>
    [Theory]
    [InlineData(400, "{\"error\":\"WEAK_PASSWORD\",\"message\":\"too weak\"}", "WEAK_PASSWORD")]
    [InlineData(429, "", "API error 429")]
    public async Task ChangePassword_Refused_SurfacesTheServerCode(int status, string body, string expected)
    {
        using var backend = new FakeBackend();
        backend.Server.On("POST", "/api/v1/auth/password/change", new FakeResponse(status, body));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _api.ChangePasswordAsync(backend.BaseUrl, FakeBackend.Token, "old", "new"));

        // For the 400 case the error code, not the "too weak" text, becomes the message; with an
        // empty body (the 429 case) the client falls back to "API error" plus the status.
        Assert.Equal(expected, ex.Message);
    }

    [Fact]
    public async Task MyDevices_ListThenRevokeTheLiveOneWithForce()
    {
        using var backend = new FakeBackend();
        backend.Server.On("GET", "/api/v1/auth/sessions", FakeResponse.Json(new
        {
            workspaceId = FakeBackend.WorkspaceId, maxDevices = 2, planStatus = "active",
            devices = new[] { Device("a", live: false, current: true), Device("b", live: true, current: false) },
        }));
        backend.Server.On("POST", "/api/v1/auth/sessions/revoke", new FakeResponse(204));

        var list = await _api.ListDevicesAsync(backend.BaseUrl, FakeBackend.Token);
        // Single fails unless exactly one device is live; in the fixture that is "b".
        var live = list.Devices.Single(d => d.IsLive);
        // force is passed from IsLive, so here it is true, which the assertion on the revoke body
        // checks.
        await _api.RevokeDeviceAsync(backend.BaseUrl, FakeBackend.Token, live.DeviceId, force: live.IsLive);

        Assert.Equal(2, list.MaxDevices);
        Assert.True(list.Devices.Single(d => d.DeviceId == "a").IsCurrent);
        var revoke = backend.Server.Requests.Single(r => r.Path == "/api/v1/auth/sessions/revoke");
        Assert.Equal("b", revoke.Json.GetProperty("deviceId").GetString());
        Assert.True(revoke.Json.GetProperty("force").GetBoolean());
    }

    [Fact]
    public async Task MyDevices_RevokeOfALiveDeviceWithoutForce_RaisesDeviceLive()
    {
        using var backend = new FakeBackend();
        // A 409 whose body has the DEVICE_LIVE code must turn into the typed exception carrying
        // the ids, not a plain InvalidOperationException.
        backend.Server.On("POST", "/api/v1/auth/sessions/revoke",
            FakeResponse.Json(new { error = "DEVICE_LIVE", liveDeviceIds = new[] { "b" } }, 409));

        var ex = await Assert.ThrowsAsync<ApiDeviceLiveException>(
            () => _api.RevokeDeviceAsync(backend.BaseUrl, FakeBackend.Token, "b", force: false));

        Assert.Equal(new[] { "b" }, ex.LiveDeviceIds);
    }

    [Fact]
    public async Task BillingAdmin_SearchLoadSaveLimitsAndRevokeAWorkspaceDevice()
    {
        using var backend = new FakeBackend();
        // A fixed id makes the limits, PUT and revoke routes predictable before the search has
        // run.
        var ws = Guid.Parse("33333333-3333-3333-3333-333333333333");
        backend.Server.On("GET", "/api/v1/admin/workspaces", FakeResponse.Json(new[]
        {
            new
            {
                // planCode and effectivePlanCode differ on purpose, so the assertion shows which
                // of the two the client maps to EffectivePlanCode.
                workspaceId = ws, name = "Shop A", kind = "business", ownerEmail = "a@shop.test", planCode = "premium",
                effectivePlanCode = "enterprise", planStatus = "active", periodEnd = (DateTimeOffset?)null,
                maxDevices = 5, devicesInUse = 3,
            },
        }));
        backend.Server.On("GET", $"/api/v1/admin/workspaces/{ws}/limits", FakeResponse.Json(new
        {
            @override = new
            {
                workspaceId = ws, maxDevices = 8, storageLimitBytes = 50L << 30, monthlyCredits = 20000,
                features = Array.Empty<string>(), contractStart = (DateTimeOffset?)null,
                contractEnd = new DateTimeOffset(2026, 12, 31, 0, 0, 0, TimeSpan.Zero), note = "HĐ 2026",
                updatedAt = DateTimeOffset.UtcNow, updatedByUserId = (Guid?)null,
            },
        }));
        backend.Server.On("PUT", $"/api/v1/admin/workspaces/{ws}/limits", new FakeResponse(204));
        backend.Server.On("POST", $"/api/v1/admin/workspaces/{ws}/devices/revoke", new FakeResponse(204));

        // The padded search text must reach the server trimmed and percent-encoded, after a take
        // of 30: "take=30&q=Shop%20A".
        var found = await _api.AdminSearchWorkspacesAsync(backend.BaseUrl, FakeBackend.Token, " Shop A ");
        var limits = await _api.AdminGetWorkspaceLimitsAsync(backend.BaseUrl, FakeBackend.Token, found[0].WorkspaceId);
        // The save changes only maxDevices, from the 8 the GET returned to 10, and copies the
        // other fields from the loaded limits; the last argument travels as "reason" in the body.
        await _api.AdminSetWorkspaceLimitsAsync(backend.BaseUrl, FakeBackend.Token, ws,
            new ApiSetWorkspaceLimits(10, limits.StorageLimitBytes, limits.MonthlyCredits, null, null, limits.ContractEnd,
                limits.Note, "gia hạn hợp đồng"));
        await _api.AdminRevokeWorkspaceDeviceAsync(backend.BaseUrl, FakeBackend.Token, ws, "pc-9", force: false);

        Assert.Equal("enterprise", Assert.Single(found).EffectivePlanCode);
        // The search is the first request recorded, so First picks it; TrimStart lets the check
        // pass whether or not Query keeps its leading "?".
        Assert.Equal("take=30&q=Shop%20A", backend.Server.Requests.First().Query.TrimStart('?'));
        Assert.Equal(8, limits.MaxDevices);
        var put = backend.Server.Requests.Single(r => r.Method == "PUT");
        Assert.Equal(10, put.Json.GetProperty("maxDevices").GetInt32());
        Assert.Equal("gia hạn hợp đồng", put.Json.GetProperty("reason").GetString());
        var revoke = backend.Server.Requests.Single(r => r.Path.EndsWith("/devices/revoke"));
        Assert.Equal("pc-9", revoke.Json.GetProperty("deviceId").GetString());
    }

    [Fact]
    public async Task BillingAdmin_NotAnAdmin_IsRefused()
    {
        using var backend = new FakeBackend();
        // A 403 with only an error code must surface that code as the message.
        backend.Server.On("GET", "/api/v1/admin/workspaces", FakeResponse.Json(new { error = "FORBIDDEN" }, 403));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _api.AdminSearchWorkspacesAsync(backend.BaseUrl, FakeBackend.Token, null));

        Assert.Equal("FORBIDDEN", ex.Message);
    }

    [Fact]
    public async Task AccountUsage_ReadsPlanCreditsStorageAndDevices()
    {
        using var backend = new FakeBackend();

        // No route is registered in this test, so the billing answer comes from FakeBackend's own
        // default for its workspace.
        var billing = await _api.GetWorkspaceBillingAsync(backend.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId);

        // 5L << 30 is 5 × 2^30 = 5,368,709,120 bytes, a 5 GiB storage limit.
        Assert.Equal(("pro", 250, 5L << 30, 2, 1), (billing.PlanCode, billing.CreditBalance, billing.StorageLimitBytes,
            billing.MaxDevices, billing.DevicesInUse));
        Assert.Equal("active", billing.PlanStatus);
    }
}
