/*
 * Serves a fixed signed-in user, workspace, billing and license on a FakeHttpServer, with all
 * routes registered in the constructor. Checkout is the stateful route: each POST stores a new
 * pending order under a fresh id in _orders and echoes the requested SKU. A test then calls
 * ServeOrder to expose that order's GET route. The handler reads _orders on every request, so a
 * later MarkPaid shows up in the answer. The static User, Me, Billing and License builders are
 * public, so tests can register the same shapes on other routes.
 */
using System.Collections.Concurrent;

namespace WelroVex.Studio.Tests.App;

/// <summary>
/// The backend's sign-in and billing routes on a loopback server. Billing answers orders unpaid;
/// only <see cref="MarkPaid"/>, called by a test, marks one paid.
/// </summary>
public sealed class FakeBackend : IDisposable
{
    /// <summary>
    /// Tests compare the Authorization header against "Bearer " plus this value.
    /// </summary>
    public const string Token = "tok-123";
    public static readonly Guid UserId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public static readonly Guid WorkspaceId = Guid.Parse("22222222-2222-2222-2222-222222222222");

    /// <summary>
    /// Concurrent because checkout handlers run on the server's loop while the test thread calls
    /// MarkPaid.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (string Sku, long Amount, string Status, DateTimeOffset? PaidAt)> _orders = new();

    public FakeBackend()
    {
        // These fixed responses are serialized once, here, so their timestamps are those of
        // construction, not of each request.
        Server.On("GET", "/api/v1/system/version", FakeResponse.Json(new
        {
            name = "fake", version = "1.2.3", environment = "test", serverTime = DateTimeOffset.UtcNow,
        }));
        Server.On("POST", "/api/v1/auth/login", FakeResponse.Json(new { token = Token, expiresAt = DateTimeOffset.UtcNow.AddDays(1), user = User }));
        Server.On("GET", "/api/v1/auth/me", FakeResponse.Json(Me()));
        Server.On("GET", $"/api/v1/billing/workspace/{WorkspaceId}", FakeResponse.Json(Billing("pro", credits: 250)));
        Server.On("POST", "/api/v1/license/validate", FakeResponse.Json(License("enterprise", credits: 9999)));
        // Reads skuCode from the JSON body. A body without it makes GetProperty throw, and the
        // server loop then aborts that response.
        Server.On("POST", "/api/v1/billing/checkout", req =>
        {
            var sku = req.Json.GetProperty("skuCode").GetString()!;
            var id = Guid.NewGuid();
            // Every checkout gets the same amount and a new id, so two checkouts of one SKU make
            // two separate orders.
            _orders[id] = (sku, 199000, "pending", null);
            return FakeResponse.Json(new
            {
                orderId = id, skuCode = sku, amountVnd = 199000, status = "pending", checkoutUrl = (string?)null,
                paymentHint = "Chuyển khoản", sepayOrderInvoiceNumber = "INV-1", expiresAt = DateTimeOffset.UtcNow.AddMinutes(15),
                bankTransfer = (object?)null, canSimulatePayment = false, reused = false,
            });
        });
    }

    /// <summary>
    /// A property initializer, so it runs before the constructor body and the On calls above find
    /// the server ready.
    /// </summary>
    public FakeHttpServer Server { get; } = new();

    public string BaseUrl => Server.BaseUrl;

    /// <summary>
    /// Builds a new anonymous object on each get. Serialized with web defaults, its properties come
    /// out in camelCase.
    /// </summary>
    public static object User => new
    {
        id = UserId, email = "owner@shop.test", emailVerified = true, displayName = "Owner", avatarUrl = (string?)null,
        status = "active", providers = new[] { "password" },
    };

    /// <summary>
    /// The flag appears in the JSON under its parameter name, mustChangePassword.
    /// </summary>
    public static object Me(bool mustChangePassword = false) => new
    {
        user = User, activeWorkspaceId = WorkspaceId, roles = new[] { "owner" }, permissions = new[] { "sessions.manage" },
        mustChangePassword,
    };

    /// <summary>
    /// 5L &lt;&lt; 30 is 5 GiB: 5 × 1,073,741,824 = 5,368,709,120 bytes.
    /// </summary>
    public static object Billing(string plan, int credits) => new
    {
        workspaceId = WorkspaceId, planCode = plan, subscriptionStatus = "active", currentPeriodEnd = (DateTimeOffset?)null,
        creditBalance = credits, storageLimitBytes = 5L << 30, storageUsedBytes = 0L, maxDevices = 2, planStatus = "active",
        devicesInUse = 1,
    };

    public static object License(string plan, int credits) => new
    {
        status = "valid", plan, credits, checkedAt = DateTimeOffset.UtcNow, graceUntil = (DateTimeOffset?)null,
        enabledFeatures = new[] { "ai.voice" }, libraryStorageLimitBytes = 0L,
    };

    /// <summary>The orders route: the stored order as the backend shows it.</summary>
    public void ServeOrder(Guid id) => Server.On("GET", $"/api/v1/billing/orders/{id}", _ =>
    {
        // Looked up at request time, so a MarkPaid made after ServeOrder is reflected. An unknown
        // id makes the indexer throw, and that request is aborted.
        var o = _orders[id];
        // sepayTransactionId stays null until PaidAt is set by MarkPaid.
        return FakeResponse.Json(new
        {
            id, workspaceId = WorkspaceId, skuCode = o.Sku, amountVnd = o.Amount, status = o.Status,
            sepayOrderInvoiceNumber = "INV-1", sepayTransactionId = o.PaidAt is null ? null : "TX-1",
            createdAt = DateTimeOffset.UtcNow, paidAt = o.PaidAt,
        });
    });

    /// <summary>What a payment confirmation would do on the real backend; only tests call it.</summary>
    public void MarkPaid(Guid id) => _orders[id] = _orders[id] with { Status = "paid", PaidAt = DateTimeOffset.UtcNow };

    /// <summary>
    /// Stops the listener now rather than at the server's one-minute limit.
    /// </summary>
    public void Dispose() => Server.Dispose();
}
