/*
 * Tests WelroVexApiClient's sign-in, heartbeat, logout and checkout against FakeBackend, which
 * serves default answers; single tests replace one route with Server.On. ConnectAsync calls
 * version, login, me, workspace billing and licence validate, in that order. The tests show which
 * answers stop it early and how plan and credits are chosen between billing and licence. Only the
 * version and login calls go out without the bearer token.
 */
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

public sealed class WelroVexApiClientTests
{
    private readonly WelroVexApiClient _api = new();

    [Fact]
    public async Task SignIn_ReadsVersionUserBillingAndLicence()
    {
        using var backend = new FakeBackend();

        var session = await _api.ConnectAsync(backend.BaseUrl, "owner@shop.test", "pw", "dev-1", "0.2.0");

        Assert.Equal(FakeBackend.Token, session.AccessToken);
        Assert.Equal("1.2.3", session.ApiVersion);
        Assert.Equal(FakeBackend.WorkspaceId.ToString(), session.WorkspaceId);
        // The workspace billing row owns plan and credits; the licence only adds features.
        Assert.Equal("pro", session.Plan);
        Assert.Equal(250, session.Credits);
        Assert.Equal(2, session.MaxDevices);
        Assert.Equal(new[] { "ai.voice" }, session.EnabledFeatures);
        // The exact order of the calls, so any step added or reordered in sign-in fails here.
        Assert.Equal(new[]
        {
            "GET /api/v1/system/version", "POST /api/v1/auth/login", "GET /api/v1/auth/me",
            $"GET /api/v1/billing/workspace/{FakeBackend.WorkspaceId}", "POST /api/v1/license/validate",
        }, backend.Server.Calls);
        var login = backend.Server.Requests.Single(r => r.Path == "/api/v1/auth/login");
        // The device id is sent in the login body.
        Assert.Equal("dev-1", login.Json.GetProperty("deviceId").GetString());
        Assert.All(backend.Server.Requests.Where(r => r.Path != "/api/v1/system/version" && r.Path != "/api/v1/auth/login"),
            r => Assert.Equal("Bearer " + FakeBackend.Token, r.Authorization));
    }

    [Theory]
    [InlineData(true, "free", 0, "free", 0)]        // billing says free: the licence cannot lift it
    [InlineData(false, "free", 0, "enterprise", 9999)] // no billing row: the licence fills plan and credits
    public async Task SignIn_LicenceFillsPlanOnlyWithoutBilling(bool billingAnswers, string billingPlan, int billingCredits,
        string expectedPlan, int expectedCredits)
    {
        using var backend = new FakeBackend();
        // A 404 for billing means no billing row, so the licence's enterprise plan and 9999
        // credits are used.
        backend.Server.On("GET", $"/api/v1/billing/workspace/{FakeBackend.WorkspaceId}", billingAnswers
            ? FakeResponse.Json(FakeBackend.Billing(billingPlan, billingCredits))
            : FakeResponse.Json(new { error = "NOT_FOUND" }, 404));

        var session = await _api.ConnectAsync(backend.BaseUrl, "owner@shop.test", "pw", "dev-1", "0.2.0");

        Assert.Equal(expectedPlan, session.Plan);
        Assert.Equal(expectedCredits, session.Credits);
    }

    [Fact]
    public async Task SignIn_DeviceLimitAnswer_RaisesSessionLimitWithDevices()
    {
        using var backend = new FakeBackend();
        // A 409 body with error SESSION_LIMIT and a device list.
        backend.Server.On("POST", "/api/v1/auth/login", FakeResponse.Json(new
        {
            error = "SESSION_LIMIT", maxDevices = 1,
            devices = new[]
            {
                new { deviceId = "pc-a", deviceName = "PC A", lastSeenAt = DateTimeOffset.UtcNow, isLive = true,
                      userId = FakeBackend.UserId, userEmail = "owner@shop.test", isCurrent = false },
            },
        }, 409));

        var ex = await Assert.ThrowsAsync<ApiSessionLimitException>(
            () => _api.ConnectAsync(backend.BaseUrl, "owner@shop.test", "pw", "dev-2", "0.2.0"));

        Assert.Equal(1, ex.MaxDevices);
        Assert.Equal("pc-a", Assert.Single(ex.Devices).DeviceId);
        // Sign-in stops at login, before reading the user.
        Assert.DoesNotContain("GET /api/v1/auth/me", backend.Server.Calls);
    }

    [Fact]
    public async Task SignIn_MustChangePassword_RaisesWithTokenBeforeBilling()
    {
        using var backend = new FakeBackend();
        // The user answer asks for a password change, which is raised after /me.
        backend.Server.On("GET", "/api/v1/auth/me", FakeResponse.Json(FakeBackend.Me(mustChangePassword: true)));

        var ex = await Assert.ThrowsAsync<ApiPasswordChangeRequiredException>(
            () => _api.ConnectAsync(backend.BaseUrl, "owner@shop.test", "pw", "dev-1", "0.2.0"));

        // The exception carries the token from login, and neither billing nor licence is called.
        Assert.Equal(FakeBackend.Token, ex.AccessToken);
        Assert.DoesNotContain(backend.Server.Calls, c => c.Contains("/billing/") || c.Contains("/license/"));
    }

    [Fact]
    public async Task SignIn_WrongPassword_ShowsServerMessage()
    {
        using var backend = new FakeBackend();
        // A 401 with a message field; that text becomes the exception message.
        backend.Server.On("POST", "/api/v1/auth/login", FakeResponse.Json(new { message = "Sai mật khẩu." }, 401));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _api.ConnectAsync(backend.BaseUrl, "owner@shop.test", "bad", "dev-1", "0.2.0"));

        Assert.Contains("Sai mật khẩu", ex.Message);
    }

    [Fact]
    public async Task Heartbeat_ReportsLiveAndReadsStatus()
    {
        using var backend = new FakeBackend();
        backend.Server.On("POST", "/api/v1/auth/session/heartbeat", FakeResponse.Json(new
        {
            status = "active", revokeAt = (DateTimeOffset?)null, reason = (string?)null, maxDevices = 2, devicesInUse = 2,
            planStatus = "active", graceUntil = (DateTimeOffset?)null, planCode = "pro", entitlementVersion = "v7",
        }));

        var beat = await _api.HeartbeatAsync(backend.BaseUrl, FakeBackend.Token, isLive: true, "PC A");

        Assert.Equal("active", beat.Status);
        Assert.Equal("v7", beat.EntitlementVersion);
        var req = Assert.Single(backend.Server.Requests);
        // The live flag travels in the JSON body.
        Assert.True(req.Json.GetProperty("isLive").GetBoolean());
        Assert.Equal("Bearer " + FakeBackend.Token, req.Authorization);
    }

    [Fact]
    public async Task Heartbeat_RevokedSession_RaisesRevokedWithReason()
    {
        using var backend = new FakeBackend();
        backend.Server.On("POST", "/api/v1/auth/session/heartbeat", new FakeResponse(401, "{}",
            new Dictionary<string, string> { ["X-Auth-Error"] = "SESSION_REVOKED", ["X-Auth-Revoke-Reason"] = "device_limit" }));

        var ex = await Assert.ThrowsAsync<ApiSessionRevokedException>(
            () => _api.HeartbeatAsync(backend.BaseUrl, FakeBackend.Token, isLive: false, null));

        // The revoke reason is read from the response header, as for the other calls.
        Assert.Equal("device_limit", ex.Reason);
    }

    [Fact]
    public async Task Logout_PostsWithToken_AndSkipsWithoutOne()
    {
        using var backend = new FakeBackend();
        backend.Server.On("POST", "/api/v1/auth/logout", new FakeResponse(204));

        // Without a token no request is sent, so only the second call reaches the server.
        await _api.LogoutAsync(backend.BaseUrl, "");
        await _api.LogoutAsync(backend.BaseUrl, FakeBackend.Token);

        var req = Assert.Single(backend.Server.Requests);
        Assert.Equal("/api/v1/auth/logout", req.Path);
        Assert.Equal("Bearer " + FakeBackend.Token, req.Authorization);
    }

    [Fact]
    public async Task Checkout_NewOrderIsUnpaid_UntilThePaymentIsConfirmed()
    {
        using var backend = new FakeBackend();

        var checkout = await _api.CheckoutAsync(backend.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, "premium-month");
        // ServeOrder and MarkPaid change what the backend returns for this order between the two
        // reads.
        backend.ServeOrder(checkout.OrderId);
        var before = await _api.GetOrderAsync(backend.BaseUrl, FakeBackend.Token, checkout.OrderId);
        backend.MarkPaid(checkout.OrderId);
        var after = await _api.GetOrderAsync(backend.BaseUrl, FakeBackend.Token, checkout.OrderId);

        Assert.Equal("pending", checkout.Status);
        // A new order offers no simulated payment.
        Assert.False(checkout.CanSimulatePayment);
        Assert.Equal("pending", before.Status);
        Assert.Null(before.PaidAt);
        Assert.Equal("paid", after.Status);
        Assert.NotNull(after.PaidAt);
    }
}
