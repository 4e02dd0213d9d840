using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelroVex.Studio.ViewModels;
namespace WelroVex.Studio.Services;
/// <summary>
/// Connection to the WelroVex.AI backend (managed control plane) for sessions, workspaces, media
/// and readiness, scoped by user token + workspaceId.
/// </summary>
public interface IWelroVexApiClient
{
    /// <summary>
    /// These are the values expected by the optional purpose argument of the speech synthesis
    /// calls, single and batch. Keep the strings stable, because they are sent as plain text.
    /// </summary>
    public const string SpeechPurposeScript = "script";
    public const string SpeechPurposeLiveScript = "live-script";

    /// <summary>
    /// workspaceId and device are optional. The token-resume path below takes neither, so it cannot
    /// choose a workspace or send device details.
    /// </summary>
    Task<ApiBackendSession> ConnectAsync(string baseUrl, string email, string password,
        string deviceId, string appVersion, string? workspaceId = null, CancellationToken cancellationToken = default,
        ApiDeviceLogin? device = null);

    /// <summary>Resume an existing session with a raw access token.</summary>
    Task<ApiBackendSession> ConnectWithTokenAsync(string baseUrl, string accessToken,
        string deviceId, string appVersion, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every member takes baseUrl and the access token explicitly, so the caller owns the current
    /// session and must pass the same token it received from ConnectAsync or ConnectWithTokenAsync.
    /// </summary>
    Task LogoutAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>Keep this session alive while the hub app is open, and detect devices revoked from the customer portal.</summary>
    Task<ApiSessionHeartbeat> HeartbeatAsync(string baseUrl, string accessToken, bool isLive,
        string deviceName, CancellationToken cancellationToken = default);

    /// <summary>List the user's connected devices (account security page).</summary>
    Task<ApiDeviceList> ListDevicesAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>Revoke a connected device; with force, a live session is ended first.</summary>
    Task RevokeDeviceAsync(string baseUrl, string accessToken, string deviceId, bool force,
        CancellationToken cancellationToken = default);

    /// <summary>Change the account password and sign out all other devices.</summary>
    Task ChangePasswordAsync(string baseUrl, string accessToken, string currentPassword, string newPassword,
        CancellationToken cancellationToken = default);

    /// <summary>Sign this account out on all of its devices, including the current one.</summary>
    Task LogoutAllAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default);

    // ---- Super admin (account management) ----

    /// <summary>Search workspaces by name or owner; an empty query returns the most recent.</summary>
    Task<IReadOnlyList<ApiAdminWorkspace>> AdminSearchWorkspacesAsync(string baseUrl, string accessToken,
        string query, CancellationToken cancellationToken = default);

    /// <summary>Get a workspace's limit overrides.</summary>
    Task<ApiWorkspaceLimitOverride> AdminGetWorkspaceLimitsAsync(string baseUrl, string accessToken,
        Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>Set a workspace's limit overrides.</summary>
    Task AdminSetWorkspaceLimitsAsync(string baseUrl, string accessToken,
        Guid workspaceId, ApiSetWorkspaceLimits limits, CancellationToken cancellationToken = default);

    /// <summary>List a workspace's connected devices.</summary>
    Task<ApiDeviceList> AdminListWorkspaceDevicesAsync(string baseUrl, string accessToken,
        Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>Revoke a workspace's device; with force, a live session is ended first.</summary>
    Task AdminRevokeWorkspaceDeviceAsync(string baseUrl, string accessToken,
        Guid workspaceId, string deviceId, bool force, CancellationToken cancellationToken = default);

    /// <summary>
    /// No access token is taken here or in ListPlansAsync, so the catalog and pricing can be
    /// fetched before sign-in.
    /// </summary>
    Task<IReadOnlyList<ApiSku>> ListSkusAsync(string baseUrl, CancellationToken cancellationToken = default);

    /// <summary>List subscription plans referenced by SKUs (for the pricing page).</summary>
    Task<IReadOnlyList<ApiPlan>> ListPlansAsync(string baseUrl, CancellationToken cancellationToken = default);

    // ---- AI (control-plane gateway; no provider keys on the device) ----

    Task<ApiAiStatus> GetAiStatusAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>Extract product facts; <paramref name="images"/> are sent to the vision model.</summary>
    Task<ApiAiProductExtract> AiExtractProductAsync(string baseUrl, string accessToken, Guid workspaceId,
        string url, string pageText, IReadOnlyList<ApiAiImage> images, string? industryCode = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// product carries the facts used for planning. productIds optionally names more catalog
    /// products and may be null.
    /// </summary>
    Task<ApiAiLiveRoomPlan> AiPlanLiveRoomAsync(string baseUrl, string accessToken, Guid workspaceId,
        ApiAiProductFacts product, string tone, int durationMinutes, string? notes,
        IReadOnlyList<Guid>? productIds = null, CancellationToken cancellationToken = default);

    // ---- Voices ----

    Task<IReadOnlyList<ApiAiVoice>> GetAiVoicesAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>Fetch a short preview for the voice picker.</summary>
    Task<byte[]?> GetAiVoiceSampleAsync(string baseUrl, string accessToken, string code,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The cancellation token comes before the optional purpose and language, so callers setting
    /// either must name them or pass a token. Purpose takes SpeechPurposeScript or
    /// SpeechPurposeLiveScript.
    /// </summary>
    Task<ApiAiSpeech> AiSynthesizeSpeechAsync(string baseUrl, string accessToken, Guid workspaceId,
        string text, string voice, double speed, CancellationToken cancellationToken = default,
        string? purpose = null, string? language = null);

    /// <summary>A viewer question -> which script line answers it.</summary>
    Task<ApiCommentRoute> AiCommentRouteAsync(string baseUrl, string accessToken, Guid workspaceId,
        string comment, IReadOnlyList<Guid> productIds, Guid? onAirProductId, string language,
        CancellationToken cancellationToken = default, string? productLanguage = null);

    /// <summary>A host-style chat reply; empty when there's nothing substantive to say.</summary>
    Task<ApiHostReply> AiHostReplyAsync(string baseUrl, string accessToken, Guid workspaceId,
        string comment, string author, IReadOnlyList<Guid> productIds, Guid? productId,
        IReadOnlyList<ApiHostKnowledgeNote> notes, CancellationToken cancellationToken = default,
        IReadOnlyList<ApiHostPriceOverride>? prices = null, int? maxChars = null,
        string? productLanguage = null, string? replyLanguage = null);

    /// <summary>Script lines in the requested language; avoids re-using <paramref name="existing"/> phrasings.</summary>
    Task<ApiAiScriptLines> AiGenerateScriptLinesAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid? productId, int count, string language, string? notes, IReadOnlyList<string> existing,
        CancellationToken cancellationToken = default);

    // ---- Facebook Live (the page token never leaves the cloud) ----

    /// <summary>Returns the consent URL to open in a browser.</summary>
    Task<string> FacebookConnectAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pages are addressed afterwards by their backend row Guid (pageRowId), not by a Facebook page
    /// id. Create-live and disconnect both expect that row id.
    /// </summary>
    Task<ApiFacebookPages> FacebookListPagesAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default);

    /// <summary>Creates FB's live video and returns the RTMP ingest URL.</summary>
    Task<ApiFacebookLiveStream> FacebookCreateLiveAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid pageRowId, string title, string? description, CancellationToken cancellationToken = default);

    /// <summary>
    /// after is a paging cursor. Pass null for the first page, and after that the cursor returned
    /// with the previous page.
    /// </summary>
    Task<ApiFacebookComments> FacebookGetCommentsAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, string? after, CancellationToken cancellationToken = default);

    /// <summary>Per-platform policy resolved for a region.</summary>
    Task<IReadOnlyList<WelroVex.Studio.Domain.Broadcast.PlatformPolicy>?> GetPlatformPoliciesAsync(
        string baseUrl, string accessToken, string? region, CancellationToken cancellationToken = default);

    /// <summary>This workspace's policy attestations.</summary>
    Task<IReadOnlyList<ApiPolicyAttestation>> GetPolicyApprovalsAsync(string baseUrl, string accessToken,
        Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// policyVersion and kind record which version of which policy was accepted for this platform
    /// and region. A null region is passed through as is.
    /// </summary>
    Task AttestPolicyAsync(string baseUrl, string accessToken, Guid workspaceId, string platform,
        string? region, string kind, int policyVersion, string? detail,
        CancellationToken cancellationToken = default);

    /// <summary>Post an on-screen comment (optionally as a reply); the server owns the page token.</summary>
    Task FacebookPostCommentAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        string message, string? replyToCommentId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends the live video by its backend live id. The page token stays server-side.
    /// </summary>
    Task FacebookEndLiveAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the page connection by its row id, the same id used to create lives.
    /// </summary>
    Task FacebookDisconnectPageAsync(string baseUrl, string accessToken, Guid workspaceId, Guid pageRowId,
        CancellationToken cancellationToken = default);

    // ---- Shopee Live (the access token never leaves the cloud) ----

    Task<ApiShopeeShops> ShopeeListShopsAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default);

    /// <summary>Mint the consent URL for a client-side browser launch.</summary>
    Task<string> ShopeeConnectAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the shop connection by the same row id used for sync and room creation.
    /// </summary>
    Task ShopeeDisconnectShopAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid shopRowId, CancellationToken cancellationToken = default);

    /// <summary>Pull the shop's catalog from Shopee into backend products (long-running).</summary>
    Task<ApiShopeeProductSyncResult> ShopeeSyncProductsAsync(string baseUrl, string accessToken,
        Guid workspaceId, Guid shopRowId, CancellationToken cancellationToken = default);

    /// <summary>Create the Shopee live room; the device never calls Shopee directly.</summary>
    Task<ApiShopeeLiveSession> ShopeeCreateLiveAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid shopRowId, string title, string description, string? coverImageBase64,
        bool isTest = false, CancellationToken cancellationToken = default);

    /// <summary>Stream credentials (RTMP server + stream key).</summary>
    Task<ApiShopeeLiveStream> ShopeeGetStreamAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, CancellationToken cancellationToken = default);

    /// <summary>Live room status snapshot.</summary>
    Task<ApiShopeeLiveSession> ShopeeGetLiveStatusAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, CancellationToken cancellationToken = default);

    /// <summary>
    /// aiHost defaults to true. Pass false explicitly to start the room without the AI host.
    /// </summary>
    Task<ApiShopeeLiveSession> ShopeeStartLiveAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, bool aiHost = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends the Shopee room by the backend live id returned from ShopeeCreateLiveAsync.
    /// </summary>
    Task ShopeeEndLiveAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Shopee comments page by an integer offset, unlike the Facebook cursor. The caller keeps the
    /// running offset between polls.
    /// </summary>
    Task<ApiShopeeComments> ShopeeGetCommentsAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, int offset, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike FacebookPostCommentAsync, this has no reply-to parameter, so every post is a
    /// top-level comment.
    /// </summary>
    Task ShopeePostCommentAsync(string baseUrl, string accessToken, Guid workspaceId, Guid liveId,
        string content, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attaches catalog items to an existing room identified by the backend live id.
    /// </summary>
    Task ShopeeAddItemsAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, IReadOnlyList<ApiShopeeLiveItemRef> items, CancellationToken cancellationToken = default);

    /// <summary>
    /// shopId and itemId are Shopee's own numeric ids (long). liveId is the backend's Guid row id.
    /// Do not mix the two kinds of id.
    /// </summary>
    Task ShopeeShowItemAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, long shopId, long itemId, CancellationToken cancellationToken = default);

    /// <summary>Live room metrics; the shape is Shopee's.</summary>
    Task<JsonElement> ShopeeGetMetricAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the server to read the room's metrics (GMV included) from Shopee now, rather than the
    /// cached figures <see cref="ShopeeGetMetricAsync"/> returns.
    /// </summary>
    Task<JsonDocument> ShopeePollMetricsAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid liveId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Speech for each line, order preserved.
    /// </summary>
    Task<ApiAiSpeechBatch> AiSynthesizeSpeechBatchAsync(string baseUrl, string accessToken, Guid workspaceId,
        IReadOnlyList<string> texts, string voice, double speed, CancellationToken cancellationToken = default,
    string? purpose = null, string? language = null);

    // ---- Products (workspace-scoped catalog) ----

    /// <summary>Industry profile catalog.</summary>
    Task<IReadOnlyList<ApiIndustryProfile>> GetIndustryProfilesAsync(string baseUrl, string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// query may be null. The result is a single page object.
    /// </summary>
    Task<ApiWorkspaceProductPage> ListWorkspaceProductsAsync(string baseUrl, string accessToken, Guid workspaceId,
        string? query, CancellationToken cancellationToken = default);

    /// <summary>
    /// The product id is nullable and is sent alongside the upsert payload.
    /// </summary>
    Task<ApiWorkspaceProduct> SaveWorkspaceProductAsync(string baseUrl, string accessToken, Guid workspaceId,
        Guid? id, ApiUpsertWorkspaceProduct product, CancellationToken cancellationToken = default);

    /// <summary>
    /// Products are addressed by both workspace and product id.
    /// </summary>
    Task DeleteWorkspaceProductAsync(string baseUrl, string accessToken, Guid workspaceId, Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>Authenticated download of the bulk-import workbook template (bytes).</summary>
    Task<byte[]> DownloadProductImportTemplateAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default);

    /// <summary>Upload an import file; returns per-row validation.</summary>
    Task<ApiProductImportPreview> PreviewProductImportAsync(string baseUrl, string accessToken, Guid workspaceId,
        byte[] file, string fileName, CancellationToken cancellationToken = default);

    /// <summary>Authenticated image upload; returns a ref for save.</summary>
    Task<string> UploadProductImageAsync(string baseUrl, string accessToken, Guid workspaceId,
        byte[] file, string fileName, CancellationToken cancellationToken = default);

    /// <summary>Authenticated per-product TVC upload.</summary>
    Task<ApiProductTvc> UploadProductTvcAsync(string baseUrl, string accessToken, Guid workspaceId,
        string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// The commit takes the rows themselves, not a preview handle, so the caller resends the items
    /// it kept from PreviewProductImportAsync.
    /// </summary>
    Task<ApiProductImportCommitResult> CommitProductImportAsync(string baseUrl, string accessToken, Guid workspaceId,
        IReadOnlyList<ApiUpsertWorkspaceProduct> items, CancellationToken cancellationToken = default);

    // ---- AI media (server-side image generation) ----

    Task<ApiAiGeneratedImage> AiGenerateImageAsync(string baseUrl, string accessToken, Guid workspaceId,
        string kind, ApiAiProductFacts product, string? idea, ApiAiImage? sourceImage,
        CancellationToken cancellationToken = default);

    // ---- Billing ----

    Task<ApiWorkspaceBilling> GetWorkspaceBillingAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default);

    /// <summary>contactPhone: optional, stored on the order.</summary>
    Task<ApiCheckout> CheckoutAsync(string baseUrl, string accessToken, Guid workspaceId,
        string skuCode, int quantity = 1, CancellationToken cancellationToken = default, string? contactPhone = null);
    /// <summary>
    /// Promotions are scoped to a workspace and need a signed-in token.
    /// </summary>
    Task<IReadOnlyList<ApiPromotionOffer>> ListPromotionsAsync(string baseUrl, string accessToken, Guid workspaceId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Orders are looked up by order id alone, with no workspace argument, unlike checkout and
    /// promotions.
    /// </summary>
    Task<ApiOrder> GetOrderAsync(string baseUrl, string accessToken, Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>Cancel an unpaid order.</summary>
    Task<ApiOrder> CancelOrderAsync(string baseUrl, string accessToken, Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>Dev-only: settle an order awaiting payment.</summary>
    Task<ApiOrder> SimulatePaymentAsync(string baseUrl, string accessToken, Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>Product URL -> staged product fields to prefill the AI review.</summary>
    Task<ApiProductImportDraft> ImportProductUrlAsync(string baseUrl, string accessToken,
        string productUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// This is a default interface member, so any implementation that does not override it returns
    /// null without a network call. Callers must treat null as "profile unavailable" rather than as
    /// a failed sign-in. The member is only reachable through an IWelroVexApiClient-typed reference.
    /// </summary>
    Task<ApiMeResponse?> GetMeAsync(string baseUrl, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult<ApiMeResponse?>(null);
}
