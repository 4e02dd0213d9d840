/*
 * Tests WelroVexApiClient's product import in three steps against an in-process FakeHttpServer.
 * The client downloads the template, sends a spreadsheet for a row-by-row preview, then commits
 * the products from the rows the preview marks for create or update. The commit handler reports
 * created as the number of items it received, so the result proves what the client posted. The
 * second test checks that an {"error": code} body on a refusing status becomes the
 * InvalidOperationException message for both preview and commit.
 */
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>Spreadsheet template, row preview and commit of the product import.</summary>
public sealed class ProductImportApiTests
{
    private readonly WelroVexApiClient _api = new();
    /// <summary>
    /// Template, preview and commit all hang off this workspace-scoped prefix.
    /// </summary>
    private static readonly string Base = $"/api/v1/workspaces/{FakeBackend.WorkspaceId}/products/import";

    /// <summary>
    /// Payload shape that preview rows carry and commit sends back; only the name varies between
    /// rows.
    /// </summary>
    private static object Product(string name) => new
    {
        name, category = "Mỹ phẩm", industryCode = "beauty", priceLabel = "199k", priceAmount = 199000L, currency = "VND",
        description = "", sellingPoints = Array.Empty<string>(), faq = Array.Empty<object>(), imageUrls = Array.Empty<string>(),
        platform = "manual", externalId = "",
    };

    [Fact]
    public async Task TemplatePreviewCommit_RoundTrip()
    {
        using var server = new FakeHttpServer();
        // Template bytes are returned as they are and compared unchanged.
        server.On("GET", Base + "/template", new FakeResponse(200, Bytes: [0x50, 0x4B, 0x03, 0x04]));
        // One create row and one error row, with counts that match them: one create and one error.
        server.On("POST", Base + "/preview", FakeResponse.Json(new
        {
            rows = new object[]
            {
                new { sheet = "SP", row = 2, action = "create", productId = (Guid?)null, sku = "A1", name = "Son", industryCode = "beauty",
                      errors = Array.Empty<string>(), warnings = Array.Empty<string>(), product = Product("Son") },
                new { sheet = "SP", row = 3, action = "error", productId = (Guid?)null, sku = "", name = "", industryCode = "",
                      errors = new[] { "Thiếu tên" }, warnings = Array.Empty<string>(), product = Product("") },
            },
            createCount = 1, updateCount = 0, errorCount = 1, faqCount = 0, libraryCount = 3, libraryLimit = 100,
            fileErrors = Array.Empty<string>(), fileWarnings = new[] { "Cột lạ: X" },
        }));
        // created equals the posted item count, so Created 1 shows exactly one product was sent.
        server.On("POST", Base + "/commit", req => FakeResponse.Json(new
        {
            created = req.Json.GetProperty("items").GetArrayLength(), updated = 0, errors = Array.Empty<object>(),
        }));

        var template = await _api.DownloadProductImportTemplateAsync(server.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId);
        var preview = await _api.PreviewProductImportAsync(server.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId,
            [1, 2, 3], "san-pham.xlsx");
        // Keeps create and update rows only: the error row at row 3 is dropped, leaving the "Son"
        // product.
        var items = preview.Rows.Where(r => r.Action is "create" or "update").Select(r => r.Product).ToList();
        var result = await _api.CommitProductImportAsync(server.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, items);

        Assert.Equal([0x50, 0x4B, 0x03, 0x04], template);
        Assert.Equal(["create", "error"], preview.Rows.Select(r => r.Action));
        Assert.Equal(["Thiếu tên"], preview.Rows[1].Errors);
        Assert.Equal(["Cột lạ: X"], preview.FileWarnings);
        Assert.Equal(1, result.Created);
        // The preview request body carries the file name as well as the bytes.
        Assert.Contains("san-pham.xlsx", server.Requests.Single(r => r.Path.EndsWith("/preview")).Body);
        Assert.Equal("Son", server.Requests.Single(r => r.Path.EndsWith("/commit")).Json
            .GetProperty("items")[0].GetProperty("name").GetString());
    }

    [Theory]
    [InlineData("/preview", "{\"error\":\"FILE_INVALID\"}", 400, "FILE_INVALID")]
    [InlineData("/commit", "{\"error\":\"PRODUCT_LIMIT\"}", 409, "PRODUCT_LIMIT")]
    public async Task ServerRefuses_ThrowsItsCode(string step, string body, int status, string expected)
    {
        using var server = new FakeHttpServer();
        server.On("POST", Base + step, new FakeResponse(status, body));

        // Each case registers only its own route, so the refusal comes from the step under test.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => step == "/preview"
            ? _api.PreviewProductImportAsync(server.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, [1], "a.xlsx")
            : _api.CommitProductImportAsync(server.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, []));

        Assert.Equal(expected, ex.Message);
    }
}
