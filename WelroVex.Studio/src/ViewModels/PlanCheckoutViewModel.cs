/*
 * Runs a WPF dialog for buying a plan or add-on. The dialog moves through three steps: plans,
 * payment and success. LoadAsync fetches SKUs, workspace billing, plans and promotions at the same
 * time. BuildCards then sorts plan SKUs into premium monthly, six-month and yearly slots plus
 * add-on packs, and BuildTiers fills the Free, Premium and Enterprise tier cards from those slots.
 * A purchase goes through BuyAsync, which may first ask for a phone number, then
 * CheckoutCardAsync, which creates an order and hands it to ShowPayment; that starts a 3-second
 * status poll and a 1-second countdown. ApplyOrderAsync stops both timers once the order is paid,
 * cancelled, expired or failed, and a paid order refreshes billing and closes the dialog through
 * RequestClose after 10 seconds.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed partial class PlanCheckoutViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Vietnamese culture used for every money, number and date format here, so N0 groups thousands
    /// with dots, e.g. 1500000 shows as "1.500.000".
    /// </summary>
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Gap between order-status requests while the payment step is showing.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// API client plus the base URL, token and workspace passed to every call; all are fixed for
    /// the lifetime of the dialog.
    /// </summary>
    private readonly IWelroVexApiClient _api;
    private readonly string _baseUrl;
    private readonly string _token;
    private readonly Guid _workspaceId;
    /// <summary>
    /// Awaited by CompleteAsync after an order turns paid, before billing is fetched again.
    /// </summary>
    private readonly Func<Task> _onPaid;
    /// <summary>
    /// Polls the order status while on the payment step; started in ShowPayment and stopped by
    /// StopTimers.
    /// </summary>
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Ticks once a second to refresh CountdownText from the checkout's expiry time.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Set while a status request is in flight so that overlapping timer ticks, or a manual
    /// CheckNow, do not send a second request.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Premium cards chosen by BuildCards for the period switch; each stays null when no active
    /// premium SKU falls in that length.
    /// </summary>
    private SkuCardVm? _premiumMonthly;
    private SkuCardVm? _premiumSixMonth;
    private SkuCardVm? _premiumYearly;

    /// <summary>
    /// Plan SKU cards, rebuilt in SortOrder on every BuildCards call.
    /// </summary>
    public ObservableCollection<SkuCardVm> PlanCards { get; } = new();
    /// <summary>
    /// Starting text for the tier cards; ApplyCopy replaces the name, description and badge with
    /// server values when a matching plan comes back.
    /// </summary>
    public PlanTierVm FreeTier { get; } = new() { Name = "Free", Description = "Dùng thử livestream AI cho người mới bắt đầu bán hàng.", Accent = "free" };
    /// <summary>
    /// DefaultBadge holds the badge to restore when neither a promotion nor a saving badge applies
    /// (see UpdatePremiumTier).
    /// </summary>
    public PlanTierVm PremiumTier { get; } = new() { Name = "Premium", Description = "Cho nhà bán hàng chuyên nghiệp cần live nhiều máy, đầy đủ AI.", Accent = "premium", IsPrimary = true, Badge = "Phổ biến", DefaultBadge = "Phổ biến" };
    public PlanTierVm EnterpriseTier { get; } = new() { Name = "Enterprise", Description = "Cho doanh nghiệp, agency cần giới hạn và hỗ trợ riêng.", Accent = "enterprise" };

    /// <summary>1, 6 hoặc 12 tháng — chọn trên thẻ Premium.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPeriod1), nameof(IsPeriod6), nameof(IsPeriod12))]
    private int _premiumPeriodMonths = 1;

    /// <summary>
    /// True when at least two of the three premium period slots are filled, so a period switch is
    /// worth showing.
    /// </summary>
    [ObservableProperty]
    private bool _hasMultiPeriod;

    // ─── Confirm overlay ─────────────────────────────────────────────────────
    private TaskCompletionSource<StudioConfirmResult>? _confirmTcs;

    [ObservableProperty]
    private bool _showConfirmOverlay;

    [ObservableProperty]
    private string _confirmTitle = "";

    [ObservableProperty]
    private string _confirmMessage = "";

    [ObservableProperty]
    private string _confirmPrimaryText = "Quay lại";

    [ObservableProperty]
    private string _confirmSecondaryText = "";

    [ObservableProperty]
    private string _confirmCancelText = "Ở lại";

    [ObservableProperty]
    private bool _confirmShowCancel = true;

    [ObservableProperty]
    private bool _confirmPrimaryIsDanger;

    [ObservableProperty]
    private bool _confirmShowDetails;
    /// <summary>
    /// Non-plan SKUs; BuildAddOnGroups reads their SKUs to fill the credit and storage groups.
    /// </summary>
    public ObservableCollection<SkuCardVm> AddOnCards { get; } = new();
    public AddOnGroupVm CreditGroup { get; } = new() { Kind = "credits", Title = "Credit AI", Description = "Dùng cho giọng đọc AI, trả lời bình luận, AI điền sản phẩm và soạn kịch bản." };
    public AddOnGroupVm StorageGroup { get; } = new() { Kind = "storage", Title = "Dung lượng thư viện", Description = "Chỗ chứa video avatar, ảnh sản phẩm, nhạc và media của các phiên live." };
    /// <summary>
    /// Computed from the two groups, so BuildAddOnGroups raises its change notice by hand.
    /// </summary>
    public bool HasAddOns => CreditGroup.HasOptions || StorageGroup.HasOptions;

    /// <summary>
    /// Credit amount of the pack used as the step for custom quantities in the credit group.
    /// </summary>
    private const int CreditStep = 500;
    /// <summary>
    /// Measured in gigabytes, not bytes; BuildAddOnGroups multiplies it by 1024³ before comparing
    /// with BytesDelta, so it matches packs of 53,687,091,200 bytes.
    /// </summary>
    private const long StorageStepGb = 50;

    /// <summary>
    /// Current screen of the dialog; OnStepChanged raises the three Is*Step flags the view binds
    /// to.
    /// </summary>
    [ObservableProperty]
    private CheckoutStep _step;

    /// <summary>
    /// Blocks a second load, checkout or simulated payment while one is running.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorText = "";

    [ObservableProperty]
    private string _currentPlanText = "";

    [ObservableProperty]
    private string _currentPlanDetail = "";

    /// <summary>
    /// Order shown on the payment step; null before checkout and after a cancel. Polling,
    /// countdown, simulation and the gateway button all read from it.
    /// </summary>
    [ObservableProperty]
    private ApiCheckout? _checkout;

    /// <summary>
    /// Card the last successful checkout was made for; CompleteAsync uses its SKU kind to pick the
    /// success text.
    /// </summary>
    [ObservableProperty]
    private SkuCardVm? _selected;

    [ObservableProperty]
    private string _amountText = "";

    [ObservableProperty]
    private string _orderCode = "";

    /// <summary>
    /// Setting this starts the QR image load through OnQrImageUrlChanged.
    /// </summary>
    [ObservableProperty]
    private string? _qrImageUrl;

    [ObservableProperty]
    private BitmapImage? _qrBitmap;

    [ObservableProperty]
    private bool _isQrLoading;

    [ObservableProperty]
    private bool _hasBankTransfer;

    [ObservableProperty]
    private string _bankLine = "";

    [ObservableProperty]
    private string _accountLine = "";

    [ObservableProperty]
    private string _accountNameLine = "";

    [ObservableProperty]
    private string _countdownText = "";

    [ObservableProperty]
    private string _paymentStatusText = "";

    [ObservableProperty]
    private bool _canSimulate;

    [ObservableProperty]
    private bool _isSepayTest;

    [ObservableProperty]
    private bool _hasGatewayUrl;

    [ObservableProperty]
    private string _copyHint = "";

    [ObservableProperty]
    private string _successTitle = "";

    [ObservableProperty]
    private string _successDetail = "";

    [ObservableProperty]
    private string _successCountdownText = "";

    /// <summary>
    /// Created again by each StartSuccessAutoClose call; counts _successSecondsLeft down to zero.
    /// </summary>
    private DispatcherTimer? _successClose;
    private int _successSecondsLeft;

    /// <summary>
    /// Lower-case effective plan code from the last BuildTiers call, used for the tier button
    /// labels.
    /// </summary>
    private string _currentPlan = "free";
    /// <summary>
    /// Promotions from the last load; OfferFor picks from it, so it must be filled before cards and
    /// tiers are built.
    /// </summary>
    private IReadOnlyList<ApiPromotionOffer> _offers = Array.Empty<ApiPromotionOffer>();

    [ObservableProperty]
    private bool _showPhonePrompt;

    /// <summary>
    /// Editing the number re-evaluates PhoneValid, which enables the confirm action.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhoneValid))]
    private string _contactPhone = "";

    [ObservableProperty]
    private string _phonePromptTitle = "";

    [ObservableProperty]
    private string _phonePromptDetail = "";

    [ObservableProperty]
    private string _promoLine = "";

    /// <summary>
    /// Card waiting for a phone number; ConfirmPhoneAsync checks out this card and CancelPhone
    /// clears it.
    /// </summary>
    private SkuCardVm? _phoneCard;

    public PlanCheckoutViewModel(IWelroVexApiClient api, string baseUrl, string token, Guid workspaceId, Func<Task> onPaid)
    {
        // Only stores the dependencies and wires timers and tier commands; nothing is fetched
        // until LoadAsync is called.
        _api = api;
        _baseUrl = baseUrl;
        _token = token;
        _workspaceId = workspaceId;
        _onPaid = onPaid;

        _poll = new DispatcherTimer(DispatcherPriority.Background) { Interval = PollInterval };
        // The tick handler is async void, so the _polling guard inside PollOrderAsync is what
        // keeps ticks from piling up while a request is slow.
        _poll.Tick += async (_, _) => await PollOrderAsync();

        _clock = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => UpdateCountdown();

        // Tier buttons call the generated relay commands: Premium buys the card for the selected
        // period, Enterprise opens an email draft.
        PremiumTier.Command = BuyPremiumCommand;
        EnterpriseTier.Command = ContactSalesCommand;
    }

    /// <summary>
    /// Two-way bindings for period radio buttons; only a true value changes PremiumPeriodMonths, so
    /// the false sent to an unchecked button is ignored.
    /// </summary>
    public bool IsPeriod1 { get => PremiumPeriodMonths == 1; set { if (value) PremiumPeriodMonths = 1; } }
    public bool IsPeriod6 { get => PremiumPeriodMonths == 6; set { if (value) PremiumPeriodMonths = 6; } }
    public bool IsPeriod12 { get => PremiumPeriodMonths == 12; set { if (value) PremiumPeriodMonths = 12; } }
    /// <summary>
    /// These read plain fields, so BuildCards raises their change notices itself after filling the
    /// slots.
    /// </summary>
    public bool IsPeriod6Available => _premiumSixMonth is not null;
    public bool IsPeriod12Available => _premiumYearly is not null;

    /// <summary>
    /// Switching the period re-prices the Premium tier card.
    /// </summary>
    partial void OnPremiumPeriodMonthsChanged(int value) => UpdatePremiumTier();

    /// <summary>
    /// Picks the card for the chosen period and falls back to the nearest other slot. With only a
    /// monthly SKU, choosing 12 still returns the monthly card; null only when all three slots are
    /// empty.
    /// </summary>
    private SkuCardVm? SelectedPremiumCard() => PremiumPeriodMonths switch
    {
        6 => _premiumSixMonth ?? _premiumMonthly ?? _premiumYearly,
        12 => _premiumYearly ?? _premiumSixMonth ?? _premiumMonthly,
        _ => _premiumMonthly ?? _premiumSixMonth ?? _premiumYearly,
    };

    partial void OnQrImageUrlChanged(string? value) => BeginLoadQrBitmap(value);

    private void BeginLoadQrBitmap(string? url)
    {
        // The old image is cleared before any new load, so a missing or relative URL leaves the QR
        // area empty rather than stale.
        QrBitmap = null;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            IsQrLoading = false;
            return;
        }

        IsQrLoading = true;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            // OnLoad reads the whole image when loading, so the bitmap keeps no open stream after
            // EndInit or the download finishes.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();

            // A remote URI downloads in the background; otherwise the image is ready right after
            // EndInit and is published at once.
            if (bmp.IsDownloading)
            {
                // Download events are handled on the application dispatcher. The URL check drops
                // results from an older request when QrImageUrl has changed since.
                bmp.DownloadCompleted += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (QrImageUrl != url)
                    {
                        return;
                    }

                    if (!bmp.IsFrozen)
                    {
                        // Freezing makes the bitmap read-only so the UI can use it from any
                        // thread.
                        bmp.Freeze();
                    }

                    QrBitmap = bmp;
                    IsQrLoading = false;
                });
                bmp.DownloadFailed += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (QrImageUrl != url)
                    {
                        return;
                    }

                    QrBitmap = null;
                    IsQrLoading = false;
                });
            }
            else
            {
                if (!bmp.IsFrozen)
                {
                    bmp.Freeze();
                }

                QrBitmap = bmp;
                IsQrLoading = false;
            }
        }
        catch
        {
            QrBitmap = null;
            IsQrLoading = false;
        }
    }

    /// <summary>
    /// Set by the hosting window; invoked when the success countdown runs out and cleared in
    /// Dispose.
    /// </summary>
    public Action? RequestClose { get; set; }

    public bool IsPlansStep => Step == CheckoutStep.Plans;
    public bool IsPaymentStep => Step == CheckoutStep.Payment;
    public bool IsSuccessStep => Step == CheckoutStep.Success;
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    partial void OnStepChanged(CheckoutStep value)
    {
        OnPropertyChanged(nameof(IsPlansStep));
        OnPropertyChanged(nameof(IsPaymentStep));
        OnPropertyChanged(nameof(IsSuccessStep));
    }

    partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasError));

    // ─── Load ────────────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        // The four requests run together. Plan loading never throws (LoadPlansAsync swallows
        // errors), but a failure in SKUs, billing or promotions makes WhenAll throw; then
        // ErrorText is set and the existing cards and tiers stay as they were.
        IsBusy = true;
        ErrorText = "";
        try
        {
            var skusTask = _api.ListSkusAsync(_baseUrl);
            var billingTask = _api.GetWorkspaceBillingAsync(_baseUrl, _token, _workspaceId);
            var plansTask = LoadPlansAsync();
            var offersTask = _api.ListPromotionsAsync(_baseUrl, _token, _workspaceId);
            await Task.WhenAll(skusTask, billingTask, plansTask, offersTask);
            // Promotions are stored before the cards are built, because BuildCards can reset the
            // period and so call UpdatePremiumTier, which reads offers.
            _offers = offersTask.Result;

            // Cards come first: BuildTiers ends in UpdatePremiumTier, which reads the premium
            // slots that BuildCards fills.
            BuildCards(skusTask.Result, billingTask.Result);
            BuildTiers(plansTask.Result, billingTask.Result);
        }
        catch (Exception ex)
        {
            ErrorText = Describe(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ─── Phone prompt (thu số trước khi tạo đơn khuyến mãi có setup) ─────────

    private async Task<IReadOnlyList<ApiPlan>> LoadPlansAsync()
    {
        try
        {
            // A failed plan request yields an empty list, so the tiers fall back to the built-in
            // copy and limits.
            return await _api.ListPlansAsync(_baseUrl);
        }
        catch
        {
            return Array.Empty<ApiPlan>();
        }
    }

    private ApiPromotionOffer? OfferFor(SkuCardVm? card)
    {
        // Offers apply only to buyable cards. The first eligible offer whose SKU code matches the
        // card is taken.
        return card is { CanBuy: true }
            ? _offers.FirstOrDefault(o => o.Eligible && o.SkuCode == card.Sku.Code)
            : null;
    }

    private static string OfferEnds(DateTimeOffset endsAt)
    {
        // Counts whole calendar days in UTC+7. An offer ending the day after tomorrow gives 2 and
        // the "Còn 2 ngày" text; an end today or in the past gives the "ends today" text.
        var vn = TimeSpan.FromHours(7);
        var days = (int)(endsAt.ToOffset(vn).Date - DateTimeOffset.UtcNow.ToOffset(vn).Date).TotalDays;
        return days > 0
            ? $"Còn {days} ngày · đến {endsAt.ToOffset(vn):dd/MM/yyyy}"
            : "Kết thúc hôm nay";
    }

    public bool PhoneValid
    {
        get
        {
            // Counts digits after trimming and allows only spaces, dashes, plus signs, brackets
            // and dots between them. A 10-digit number written with spaces and dashes passes; 8
            // digits, or any letter, fails.
            var digits = (ContactPhone ?? "").Trim();
            var n = digits.Count(char.IsDigit);
            return n >= 9 && n <= 15 && digits.All(c => char.IsDigit(c) || c is ' ' or '-' or '+' or '(' or ')' or '.');
        }
    }

    [RelayCommand]
    private async Task ConfirmPhoneAsync()
    {
        // The prompt stays open if the number is invalid or no card is waiting.
        if (!PhoneValid || _phoneCard is not { } card) return;
        ShowPhonePrompt = false;
        await CheckoutCardAsync(card, ContactPhone.Trim());
    }

    [RelayCommand]
    private void CancelPhone()
    {
        // Dropping the waiting card means a later confirm does nothing until BuyAsync asks again.
        ShowPhonePrompt = false;
        _phoneCard = null;
    }

    // ─── Tiers ────────────────────────────────────────────────────────────────

    private void BuildTiers(IReadOnlyList<ApiPlan> plans, ApiWorkspaceBilling billing)
    {
        // Prefers the effective plan code over the stored one and treats a missing code as free,
        // the same rule BuildCards uses.
        _currentPlan = (billing.EffectivePlanCode ?? billing.PlanCode ?? "free").ToLowerInvariant();
        var free = plans.FirstOrDefault(p => p.Code == "free");
        var premium = plans.FirstOrDefault(p => p.Code == "premium");
        ApplyCopy(FreeTier, free);
        ApplyCopy(PremiumTier, premium);

        // Price, note and button state for Free are always set here; the plan data only feeds the
        // limits listed below.
        FreeTier.PriceText = "0";
        FreeTier.PriceSuffix = "₫";
        FreeTier.PriceNote = "Dùng thử 7 ngày";
        FreeTier.CanBuy = false;
        FreeTier.ButtonLabel = _currentPlan == "free" ? "Gói hiện tại" : "Gói mặc định";
        // Each limit line falls back to fixed text when the free plan is missing or, for sessions
        // and hours, when the plan reports no such limit.
        var freeDevices = free?.MaxDevices ?? 1;
        var freeSessions = free is not null ? SessionsLine(free) ?? "1 phiên live" : "1 phiên live";
        var freeLiveHours = free is not null ? LiveHoursLine(free) ?? "5 giờ live / ngày" : "5 giờ live / ngày";
        var freeMedia = free is not null ? $"{Gb(free.StorageBytes)} thư viện media" : "1 GB thư viện media";
        var freeCredits = free is not null && free.WelcomeCredits > 0 ? $"{free.WelcomeCredits} credit AI khởi đầu" : "Credit AI khởi đầu";
        FreeTier.Features = new List<PlanFeatureVm>
        {
            Feat("Dùng thử 7 ngày", bold: true),
            Feat($"{freeDevices} thiết bị"),
            Feat(freeSessions),
            Feat(freeLiveHours),
            Feat(freeMedia),
            Feat(freeCredits),
            Feat("Livestream TikTok, YouTube, Shopee"),
            Feat("Đầy đủ AI (giọng đọc, trả lời bình luận)", included: false),
            Feat("Không giới hạn phiên & giờ live", included: false),
            Feat("Nhiều thiết bị cùng lúc", included: false),
            Feat("Hỗ trợ ưu tiên", included: false),
        };

        // Premium fallbacks used when the server returns no premium plan: 5 devices, unlimited
        // sessions and hours, 3 GB of media.
        var devices = premium?.MaxDevices ?? 5;
        var sessions = premium is not null ? SessionsLine(premium) ?? "Không giới hạn phiên live" : "Không giới hạn phiên live";
        var liveHours = premium is not null ? LiveHoursLine(premium) ?? "Không giới hạn giờ live" : "Không giới hạn giờ live";
        var media = premium is not null ? $"{Gb(premium.StorageBytes)} thư viện media" : "3 GB thư viện media";
        PremiumTier.Features = new List<PlanFeatureVm>
        {
            Feat($"Tối đa {devices} thiết bị cùng lúc", bold: true),
            Feat(sessions, bold: true),
            Feat(liveHours, bold: true),
            Feat(media, bold: true),
            Feat("Đầy đủ AI: giọng đọc, trả lời bình luận", bold: true),
            Feat("Gia hạn cộng dồn thời hạn còn lại", bold: true),
            Feat("Mua thêm dung lượng / credit khi cần"),
            Feat("Livestream mọi nền tảng"),
            Feat("Hợp đồng & hoá đơn doanh nghiệp", included: false),
            Feat("Hỗ trợ ưu tiên / SLA", included: false),
        };

        EnterpriseTier.PriceText = "Liên hệ";
        EnterpriseTier.PriceNote = "Báo giá theo nhu cầu";
        EnterpriseTier.CanBuy = true;
        EnterpriseTier.ButtonLabel = _currentPlan == "enterprise" ? "Gói hiện tại · liên hệ gia hạn" : "Liên hệ tư vấn";
        EnterpriseTier.Features = new List<PlanFeatureVm>
        {
            Feat("Số thiết bị theo hợp đồng", bold: true),
            Feat("Không giới hạn phiên live", bold: true),
            Feat("Không giới hạn giờ live", bold: true),
            Feat("Dung lượng thư viện theo hợp đồng", bold: true),
            Feat("Credit AI hằng tháng tuỳ chỉnh", bold: true),
            Feat("Hợp đồng & hoá đơn doanh nghiệp", bold: true),
            Feat("Hỗ trợ ưu tiên / SLA", bold: true),
            Feat("Onboarding & tư vấn vận hành", bold: true),
        };

        // Price, button and badge for Premium depend on the selected period, so they are filled by
        // UpdatePremiumTier.
        UpdatePremiumTier();
    }

    private static PlanFeatureVm Feat(string text, bool included = true, bool bold = false) => new(text, included, bold);

    private void UpdatePremiumTier()
    {
        // With no premium card in any slot, the tier shows a dash and a not-for-sale label and
        // cannot be bought.
        var card = SelectedPremiumCard();
        if (card is null)
        {
            PremiumTier.PriceText = "—";
            PremiumTier.ButtonLabel = "Chưa mở bán";
            PremiumTier.CanBuy = false;
            return;
        }

        // Converts the SKU period to whole months by dividing by 30.4 and rounding, with at least
        // one month. A missing period counts as 30 days, so 30→1, 180→6, 365→12, 90→3, and 10 days
        // still gives 1.
        var months = Math.Max(1, (int)Math.Round((card.Sku.PeriodDays ?? 30) / 30.4));
        var offer = OfferFor(card);
        if (offer is not null)
        {
            PremiumTier.WasText = Vnd(offer.ListAmountVnd);
            PremiumTier.PriceText = offer.AmountVnd.ToString("N0", Vi);
            PremiumTier.PriceSuffix = months > 1 ? "₫ / " + PeriodName(card.Sku.PeriodDays) : "₫ tháng đầu";
            PremiumTier.PerkText = offer.Description ?? "";
            PremiumTier.PriceNote = OfferEnds(offer.EndsAt) + " · từ kỳ sau " + Vnd(offer.ListAmountVnd);
            PremiumTier.CanBuy = true;
            PremiumTier.ButtonLabel = "Nhận ưu đãi " + Vnd(offer.AmountVnd);
            PremiumTier.Badge = offer.Label ?? offer.Name;
        }
        else
        {
            PremiumTier.WasText = "";
            PremiumTier.PerkText = "";
            // Without an offer the price is shown per month using integer division, e.g. 1,200,000
            // over 12 months shows "100.000".
            PremiumTier.PriceText = (card.Sku.AmountVnd / months).ToString("N0", Vi);
            PremiumTier.PriceSuffix = "₫/tháng";
            PremiumTier.PriceNote = months > 1
                ? "Thanh toán " + Vnd(card.Sku.AmountVnd) + " / " + PeriodName(card.Sku.PeriodDays)
                : "Chuyển khoản mỗi tháng · không tự gia hạn";
            PremiumTier.CanBuy = card.CanBuy;
            // A card blocked by rank keeps the tier button disabled with a higher-current-plan
            // label.
            PremiumTier.ButtonLabel = card.CanBuy ? card.BuyLabel : "Gói hiện tại cao hơn";
            // Longer periods show the card's saving badge when it has one; otherwise the tier's
            // default badge comes back.
            PremiumTier.Badge = months > 1 && !string.IsNullOrWhiteSpace(card.SaveBadge)
                ? card.SaveBadge
                : PremiumTier.DefaultBadge;
        }
    }

    [RelayCommand]
    private async Task BuyPremiumAsync()
    {
        // Uses the same period fallback as the tier display, so the card bought matches the shown
        // price.
        await BuyAsync(SelectedPremiumCard());
    }

    private static string? SessionsLine(ApiPlan plan)
    {
        // Null tells the caller to use its own fallback text. A plan flagged as limited but with
        // no MaxSessions value shows the unlimited text.
        if (!plan.HasSessionLimit)
        {
            return null;
        }

        return plan.MaxSessions is { } n ? $"{n} phiên live" : "Không giới hạn phiên live";
    }

    private static string? LiveHoursLine(ApiPlan plan)
    {
        if (!plan.HasLiveHoursLimit)
        {
            return null;
        }

        return plan.MaxLiveHoursPerDay is { } n ? $"{n} giờ live / ngày" : "Không giới hạn giờ live";
    }

    /// <summary>
    /// Applies the server's name, tagline and badge to a tier card, keeping the existing text for
    /// blank fields.
    /// </summary>
    private static void ApplyCopy(PlanTierVm tier, ApiPlan? plan)
    {
        if (plan is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(plan.Name))
        {
            tier.Name = plan.Name;
        }

        if (!string.IsNullOrWhiteSpace(plan.Tagline))
        {
            tier.Description = plan.Tagline;
        }

        // The badge is only touched when the plan has a name. A blank server badge clears
        // DefaultBadge. The primary tier keeps a custom badge, such as an offer label set by
        // UpdatePremiumTier; other tiers always take the server badge.
        if (plan.Name is not null)
        {
            var preset = string.IsNullOrWhiteSpace(plan.Badge) ? null : plan.Badge;
            tier.DefaultBadge = preset;
            if (!tier.IsPrimary || string.IsNullOrWhiteSpace(tier.Badge) || tier.Badge == "Phổ biến")
            {
                tier.Badge = preset;
            }
        }
    }

    private static string Gb(long bytes)
    {
        // Whole gibibytes print without decimals, other sizes with one, e.g. exactly 2 GiB gives
        // "2 GB" and 1.5 GiB gives "1,5 GB".
        var gb = bytes / (1024.0 * 1024 * 1024);
        return gb.ToString(bytes % (1024L * 1024 * 1024) == 0 ? "0" : "0.#", Vi) + " GB";
    }

    private void BuildCards(IReadOnlyList<ApiSku> skus, ApiWorkspaceBilling billing)
    {
        // Builds the current-plan header and the SKU cards. It also fills the three premium slots
        // that the period switch and Premium tier read.
        var effectivePlan = (billing.EffectivePlanCode ?? billing.PlanCode ?? "free").ToLowerInvariant();
        CurrentPlanText = PlanName(effectivePlan);
        // Free plans show trial status; paid plans show the local expiry date and mark a grace
        // status. Both add device count and credit balance.
        CurrentPlanDetail = effectivePlan == "free"
            ? FreeTrialDetail(billing) +
              $" · {billing.MaxDevices} thiết bị · {billing.CreditBalance.ToString("N0", Vi)} credit"
            : $"Hết hạn {billing.CurrentPeriodEnd?.ToLocalTime().ToString("dd/MM/yyyy", Vi) ?? "—"}" +
              (billing.PlanStatus == "grace" ? " (đang ân hạn)" : "") +
              $" · {billing.MaxDevices} thiết bị · {billing.CreditBalance.ToString("N0", Vi)} credit";

        PlanCards.Clear();
        AddOnCards.Clear();
        // Slots are cleared before the loop so SKUs removed on the server do not stay selectable.
        _premiumMonthly = _premiumSixMonth = _premiumYearly = null;
        HasMultiPeriod = false;

        // Reference price for savings: the first plan SKU lasting 1 to 31 days, in list order,
        // whatever its active flag or plan code.
        var baseSku = skus.FirstOrDefault(s => s.Kind == "plan" && s.PeriodDays is > 0 and <= 31);

        // Inactive SKUs are skipped and the rest are handled in SortOrder, which decides which
        // card wins each premium slot.
        foreach (var sku in skus.Where(s => s.IsActive).OrderBy(s => s.SortOrder))
        {
            if (sku.Kind == "plan")
            {
                var months = Math.Max(1, (int)Math.Round((sku.PeriodDays ?? 30) / 30.4));
                var perMonth = sku.AmountVnd / months;
                string? save = null;
                if (baseSku is not null && months > 1 && baseSku.AmountVnd > 0)
                {
                    // Saving compares the per-month price with the base price. With a base of
                    // 200,000 and six months for 1,000,000, perMonth is 166,666 and round(100 −
                    // 83.33) = 17, giving "Tiết kiệm 17%". Zero or negative savings add no badge.
                    var pct = (int)Math.Round(100 - (perMonth * 100.0 / baseSku.AmountVnd));
                    if (pct > 0)
                    {
                        save = $"Tiết kiệm {pct}%";
                    }
                }

                var card = new SkuCardVm
                {
                    Sku = sku,
                    Title = PlanName(sku.PlanCode) + " · " + PeriodName(sku.PeriodDays),
                    PriceText = Vnd(sku.AmountVnd),
                    PriceNote = months > 1 ? $"≈ {Vnd(perMonth)}/tháng" : "mỗi tháng",
                    SaveBadge = string.IsNullOrWhiteSpace(sku.Badge) ? save : sku.Badge,
                    IsHighlighted = months > 1,
                    Features = PlanFeatures(sku.PlanCode),
                };
                
                var skuPlan = (sku.PlanCode ?? "").ToLowerInvariant();
                // No downgrades: a card is disabled when its plan ranks below the effective plan.
                // An unknown plan code ranks 0, below free, so it is always disabled. The same
                // plan is offered as a renewal and a higher one as an upgrade.
                if (Rank(skuPlan) < Rank(effectivePlan))
                {
                    card.CanBuy = false;
                    card.BuyLabel = "Không áp dụng";
                    card.DisabledReason = $"Gói {PlanName(effectivePlan)} hiện tại cao hơn (không hạ gói).";
                }
                else
                {
                    card.BuyLabel = skuPlan == effectivePlan ? "Gia hạn" : "Nâng cấp";
                }

                PlanCards.Add(card);

                // Only the first premium card of each length fills a slot: exactly one month, five
                // to seven months, or twelve or more. Lengths such as three months fill none.
                if (skuPlan == "premium" && months == 1 && _premiumMonthly is null)
                {
                    _premiumMonthly = card;
                }

                if (skuPlan == "premium" && months is >= 5 and <= 7 && _premiumSixMonth is null)
                {
                    _premiumSixMonth = card;
                }

                if (skuPlan == "premium" && months >= 12 && _premiumYearly is null)
                {
                    _premiumYearly = card;
                }
            }
            else
            {
                AddOnCards.Add(new SkuCardVm
                {
                    Sku = sku,
                    Title = sku.DisplayName,
                    PriceText = Vnd(sku.AmountVnd),
                    PriceNote = IsCreditSku(sku) ? "Credit dùng cho AI/TTS" : "Dung lượng thư viện",
                    BuyLabel = "Mua",
                });
            }
        }

        var spans = (_premiumMonthly is not null ? 1 : 0)
            + (_premiumSixMonth is not null ? 1 : 0)
            + (_premiumYearly is not null ? 1 : 0);
        HasMultiPeriod = spans >= 2;
        OnPropertyChanged(nameof(IsPeriod6Available));
        OnPropertyChanged(nameof(IsPeriod12Available));

        // If the selected period no longer has a SKU, the switch goes back to one month; this also
        // re-prices the Premium tier through the change handler.
        if (PremiumPeriodMonths == 6 && _premiumSixMonth is null)
        {
            PremiumPeriodMonths = 1;
        }
        if (PremiumPeriodMonths == 12 && _premiumYearly is null)
        {
            PremiumPeriodMonths = 1;
        }

        BuildAddOnGroups(billing);
    }

    /// <summary>
    /// Classifies an add-on as credits by its kind name, or by adding credits and no bytes.
    /// </summary>
    private static bool IsCreditSku(ApiSku sku) =>
        sku.Kind is "credits" or "credit" or "credit_pack" ||
        (sku.CreditsDelta > 0 && sku.BytesDelta == 0);

    /// <summary>
    /// Same test for storage: kind name, or bytes added with no credits.
    /// </summary>
    private static bool IsStorageSku(ApiSku sku) =>
        sku.Kind is "storage" or "storage_pack" ||
        (sku.BytesDelta > 0 && sku.CreditsDelta == 0);

    private void BuildAddOnGroups(ApiWorkspaceBilling billing)
    {
        // Add-on SKUs are already limited to active, non-plan ones in SortOrder.
        var active = AddOnCards.Select(c => c.Sku).ToList();

        // Packs are sorted by size. The 500-credit pack, when present, becomes the step for custom
        // amounts; otherwise FillGroup uses the smallest pack.
        var creditPacks = active.Where(IsCreditSku).OrderBy(s => s.CreditsDelta).ToList();
        FillGroup(CreditGroup, creditPacks, creditPacks.FirstOrDefault(s => IsCreditSku(s) && s.CreditsDelta == CreditStep));
        CreditGroup.BalanceLabel = "Số dư hiện tại";
        CreditGroup.BalanceText = billing.CreditBalance.ToString("N0", Vi) + " credit";
        CreditGroup.BalanceNote = "Credit mua thêm không hết hạn";
        CreditGroup.HasUsageBar = false;

        var storagePacks = active.Where(IsStorageSku).OrderBy(s => s.BytesDelta).ToList();
        FillGroup(StorageGroup, storagePacks,
            storagePacks.FirstOrDefault(s => IsStorageSku(s) && s.BytesDelta == StorageStepGb * 1024L * 1024L * 1024L));
        StorageGroup.BalanceLabel = "Đã dùng";
        StorageGroup.BalanceText = GbText(billing.StorageUsedBytes) + " / " + GbText(billing.StorageLimitBytes);
        // Usage is a percentage clamped to 0–100, e.g. 3 GiB used of 5 GiB gives 60. A zero limit
        // gives 0 and hides the bar.
        StorageGroup.UsagePercent = billing.StorageLimitBytes > 0
            ? Math.Clamp(billing.StorageUsedBytes * 100.0 / billing.StorageLimitBytes, 0, 100)
            : 0;
        // Free space never goes below zero when usage exceeds the limit.
        StorageGroup.BalanceNote = "Còn trống " + GbText(Math.Max(0, billing.StorageLimitBytes - billing.StorageUsedBytes));
        StorageGroup.HasUsageBar = billing.StorageLimitBytes > 0;

        OnPropertyChanged(nameof(HasAddOns));
    }

    private static string GbText(long bytes)
    {
        var gb = bytes / (1024.0 * 1024 * 1024);
        // Sizes of 10 GB or more, and whole numbers, round to integers; smaller fractions keep one
        // decimal, e.g. 12.7 GiB gives "13 GB" and 2.5 GiB gives "2,5 GB".
        return (gb >= 10 || gb == Math.Floor(gb) ? gb.ToString("N0", Vi) : gb.ToString("0.#", Vi)) + " GB";
    }

    private static void FillGroup(AddOnGroupVm group, IReadOnlyList<ApiSku> packs, ApiSku? step)
    {
        // Remembers the current choice, by SKU code or as the custom entry, so that rebuilding the
        // options keeps it.
        var keep = group.Selected is { IsCustom: true } ? "custom" : group.Selected?.Sku?.Code;
        group.Options.Clear();
        // Without a matching step pack the smallest pack is the step; with no packs at all there
        // is no step and no custom entry.
        group.StepSku = step ?? packs.FirstOrDefault();
        foreach (var pack in packs)
        {
            group.Options.Add(new AddOnOptionVm
            {
                Sku = pack,
                AmountText = group.IsStorage ? group.AmountOf(pack, 1) : group.AmountOf(pack, 1) + " credit",
                UnitText = "",
                PriceText = Vnd(pack.AmountVnd),
            });
        }

        if (group.StepSku is not null)
        {
            group.Options.Add(new AddOnOptionVm { IsCustom = true, AmountText = "Tùy chọn", UnitText = "" });
        }

        // Restores the remembered choice. Failing that it takes the second fixed pack, then the
        // first option. With packs of 100, 500 and 1000 and nothing remembered, the 500 pack is
        // chosen.
        group.Selected = keep == "custom"
            ? group.Options.FirstOrDefault(o => o.IsCustom)
            : group.Options.FirstOrDefault(o => keep is not null && o.Sku?.Code == keep)
                ?? group.Options.Where(o => !o.IsCustom).Skip(1).FirstOrDefault()
                ?? group.Options.FirstOrDefault();
        // Refreshes the group's derived amount and price, then notifies the view that the option
        // list changed.
        group.Refresh();
        group.NotifyOptions();
    }

    [RelayCommand]
    private async Task BuyAddOnAsync(AddOnGroupVm? group)
    {
        // Nothing happens when the group has no purchase to offer.
        if (group?.Purchase is not { } purchase)
        {
            return;
        }

        var (sku, quantity, name) = purchase;
        // Wraps the chosen SKU and quantity in a temporary card so add-ons go through the same buy
        // path; the shown price is the pack price times the quantity.
        await BuyAsync(new SkuCardVm
        {
            Sku = sku,
            Title = name,
            PriceText = Vnd(sku.AmountVnd * quantity),
            Quantity = quantity,
        });
    }

    [RelayCommand]
    private void OpenWebCheckout()
    {
        OpenUrl(StudioApiDefaults.WebAccountUrl(_baseUrl));
    }

    [RelayCommand]
    private static void ContactSales() =>
        OpenUrl("mailto:hello@vendor.example?subject=" + Uri.EscapeDataString("WelroVex Enterprise"));

    [RelayCommand]
    private async Task BuyAsync(SkuCardVm? card)
    {
        // Refuses null or blocked cards, and calls made while another request is running.
        if (card is null || !card.CanBuy || IsBusy)
        {
            return;
        }

        var offer = OfferFor(card);
        // Offers that include setup stop here and open the phone prompt; ConfirmPhoneAsync later
        // resumes with the stored card and the number.
        if (offer is { IncludesSetup: true })
        {
            // Ưu đãi có gói tạo sẵn phiên live: thu số điện thoại trước khi tạo đơn
            // (đội ngũ liên hệ, setup xong mới thu tiền).
            _phoneCard = card;
            PhonePromptTitle = offer.Label ?? offer.Name;
            PhonePromptDetail = $"{card.Title}: {Vnd(offer.AmountVnd)} (giá gốc {Vnd(offer.ListAmountVnd)})"
                + (string.IsNullOrWhiteSpace(offer.Description) ? "" : " · " + offer.Description)
                + ".\nĐể lại số điện thoại / Zalo — sau khi bạn thanh toán, đội WelroVex sẽ liên hệ để tạo sẵn phiên live hoàn chỉnh.";
            ShowPhonePrompt = true;
            return;
        }

        await CheckoutCardAsync(card, null);
    }

    private async Task CheckoutCardAsync(SkuCardVm card, string? phone)
    {
        // Checked again because ConfirmPhoneAsync reaches this method without passing the guard in
        // BuyAsync.
        if (IsBusy) return;
        IsBusy = true;
        ErrorText = "";
        try
        {
            // The card's quantity and the optional phone go with the SKU code; Selected is set
            // only after the server creates the order.
            var checkout = await _api.CheckoutAsync(_baseUrl, _token, _workspaceId, card.Sku.Code, card.Quantity, default, phone);
            Selected = card;
            ShowPayment(checkout);
        }
        catch (Exception ex)
        {
            ErrorText = Describe(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ─── Payment ──────────────────────────────────────────────────────────────

    private void ShowPayment(ApiCheckout c)
    {
        // Fills every payment-step field from the order. Setting QrImageUrl also starts loading
        // the QR image.
        Checkout = c;
        AmountText = Vnd(c.AmountVnd);
        // The promotion line appears only when the order carries both a discount and a list price.
        PromoLine = c.DiscountVnd > 0 && c.ListAmountVnd is { } list
            ? $"{c.PromotionName ?? "Ưu đãi"}: giá gốc {Vnd(list)}, giảm {Vnd(c.DiscountVnd)}" +
              (c.IncludesSetup ? " · gồm tạo sẵn phiên live (đội WelroVex gọi / nhắn Zalo cho bạn sau khi thanh toán)" : "")
            : "";
        OrderCode = c.SepayOrderInvoiceNumber ?? "";
        HasBankTransfer = c.BankTransfer is not null;
        QrImageUrl = c.BankTransfer?.QrImageUrl;
        BankLine = c.BankTransfer?.BankCode ?? "";
        AccountLine = c.BankTransfer?.AccountNumber ?? "";
        AccountNameLine = c.BankTransfer?.AccountName ?? "";
        CanSimulate = c.CanSimulatePayment;
        IsSepayTest = string.Equals(c.SepayEnv, "test", StringComparison.OrdinalIgnoreCase);
        // The gateway button is shown only for an absolute https address.
        HasGatewayUrl = Uri.TryCreate(c.CheckoutUrl, UriKind.Absolute, out var gw) && gw.Scheme == Uri.UriSchemeHttps;
        PaymentStatusText = c.Reused
            ? "Đang chờ thanh toán (tiếp tục đơn đã tạo trước đó)…"
            : "Đang chờ thanh toán… Hệ thống tự xác nhận sau khi nhận tiền.";
        CopyHint = "";

        // The countdown is filled once before the timers start so it is not blank for the first
        // second.
        Step = CheckoutStep.Payment;
        UpdateCountdown();
        _poll.Start();
        _clock.Start();
    }

    private void UpdateCountdown()
    {
        // No expiry on the order means no countdown text.
        if (Checkout?.ExpiresAt is not { } expiry)
        {
            CountdownText = "";
            return;
        }

        var remain = expiry - DateTimeOffset.UtcNow;
        // Hours are total hours, so 1 day 2 h 3 min 4 s shows as "26:03:04"; once the time is up
        // the text asks for a new order.
        CountdownText = remain <= TimeSpan.Zero
            ? "Đơn đã quá hạn — vui lòng tạo đơn mới."
            : $"Đơn giữ trong {(int)remain.TotalHours:00}:{remain.Minutes:00}:{remain.Seconds:00}";
    }

    private async Task PollOrderAsync()
    {
        // Polling stops doing anything once the dialog leaves the payment step, even if a tick
        // still fires.
        if (_polling || Checkout is null || Step != CheckoutStep.Payment) return;
        _polling = true;
        try
        {
            var order = await _api.GetOrderAsync(_baseUrl, _token, Checkout.OrderId);
            await ApplyOrderAsync(order);
        }
        catch
        {
            // Giữ vòng kiểm tra — thoáng mất mạng không huỷ thanh toán đang diễn ra.
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>
    /// Pending and any other unlisted status change nothing and leave the timers running.
    /// </summary>
    private async Task ApplyOrderAsync(ApiOrder order)
    {
        switch (order.Status)
        {
            case "paid":
                // Timers stop before the success flow so no further poll runs during the billing
                // refresh.
                StopTimers();
                await CompleteAsync(order);
                break;
            case "cancelled":
            case "expired":
            case "failed":
                StopTimers();
                PaymentStatusText = order.Status == "expired"
                    ? "Đơn đã quá hạn. Bạn có thể chọn gói và tạo đơn mới."
                    : "Đơn đã bị huỷ.";
                break;
        }
    }

    private async Task CompleteAsync(ApiOrder order)
    {
        // The success step is shown first, so a failed callback or billing refresh still leaves
        // the user on the success screen with the basic order text.
        Step = CheckoutStep.Success;
        SuccessTitle = "Thanh toán thành công";
        SuccessDetail = "Đơn " + order.SepayOrderInvoiceNumber + " · " + Vnd(order.AmountVnd);
        try
        {
            // The host's callback runs before billing is read again. ConfigureAwait(true) resumes
            // on the UI thread, where the bound properties are set.
            await _onPaid();
            var billing = await _api.GetWorkspaceBillingAsync(_baseUrl, _token, _workspaceId).ConfigureAwait(true);
            var plan = (billing.EffectivePlanCode ?? billing.PlanCode).ToLowerInvariant();
            CurrentPlanText = PlanName(plan);
            CurrentPlanDetail = $"Hết hạn {billing.CurrentPeriodEnd?.ToLocalTime().ToString("dd/MM/yyyy", Vi) ?? "—"} · {billing.MaxDevices} thiết bị · {billing.CreditBalance.ToString("N0", Vi)} credit";
            SuccessTitle = Selected?.Sku.Kind == "plan" ? "Đã kích hoạt gói " + PlanName(plan) : "Đã cộng vào tài khoản";
            // Plans show the new expiry and device limit; credit packs show the new balance; any
            // other SKU shows the new storage limit.
            SuccessDetail = Selected?.Sku is { Kind: "plan" }
                ? $"Hiệu lực đến {billing.CurrentPeriodEnd?.ToLocalTime().ToString("dd/MM/yyyy", Vi) ?? "—"} · tối đa {billing.MaxDevices} thiết bị cùng lúc"
                : Selected?.Sku is { } credits && IsCreditSku(credits)
                    ? $"Số dư mới: {billing.CreditBalance.ToString("N0", Vi)} credit"
                    : $"Dung lượng mới: {billing.StorageLimitBytes / (1024.0 * 1024 * 1024):0.#} GB";
            SuccessDetail += "\nMã đơn " + order.SepayOrderInvoiceNumber +
                             (Checkout?.IncludesSetup == true
                                 ? "\nĐội WelroVex sẽ gọi / nhắn Zalo cho bạn để tạo sẵn phiên live hoàn chỉnh."
                                 : "");
        }
        catch
        {
            // Giao dịch đã paid; UI vẫn hiển thị thành công.
        }

        StartSuccessAutoClose();
    }

    private void StartSuccessAutoClose()
    {
        // Any earlier auto-close timer is stopped so only one countdown drives RequestClose.
        _successClose?.Stop();
        _successSecondsLeft = 10;
        SuccessCountdownText = $"Tự đóng sau {_successSecondsLeft} giây";
        _successClose = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        // Ten ticks of one second: the text counts 9 down to 1, then the timer stops and the
        // dialog is asked to close.
        _successClose.Tick += (_, _) =>
        {
            _successSecondsLeft--;
            if (_successSecondsLeft <= 0)
            {
                _successClose.Stop();
                SuccessCountdownText = "";
                RequestClose?.Invoke();
                return;
            }

            SuccessCountdownText = $"Tự đóng sau {_successSecondsLeft} giây";
        };
        _successClose.Start();
    }

    [RelayCommand]
    private async Task SimulatePaidAsync()
    {
        // Asks the server to mark the order paid and applies the returned order just like a polled
        // one.
        if (Checkout is null || IsBusy) return;
        IsBusy = true;
        ErrorText = "";
        try
        {
            var order = await _api.SimulatePaymentAsync(_baseUrl, _token, Checkout.OrderId);
            await ApplyOrderAsync(order);
        }
        catch (Exception ex)
        {
            ErrorText = Describe(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CancelOrderAsync()
    {
        if (Checkout is null) return;
        // The order is captured and timers stopped before the request, so a poll cannot act on the
        // order while it is being cancelled.
        var order = Checkout;
        StopTimers();
        try
        {
            await _api.CancelOrderAsync(_baseUrl, _token, order.OrderId);
        }
        catch (Exception ex) when (Describe(ex).Contains("thanh toán", StringComparison.Ordinal))
        {
            ErrorText = Describe(ex);
            return;
        }
        catch
        {
            // Không huỷ được vẫn quay lại để người dùng chọn gói khác.
        }

        // Any other failure still clears the order and returns to the plan list.
        Checkout = null;
        Step = CheckoutStep.Plans;
    }

    [RelayCommand]
    private async Task BackToPlansAsync()
    {
        // Leaving the payment step asks for confirmation. Unlike CancelOrderAsync, Checkout is not
        // cleared here.
        var result = await RequestConfirmAsync(
            "Quay lại chọn gói",
            "Đơn đang chờ vẫn được giữ — mở lại cùng gói sẽ tiếp tục thanh toán.",
            "Quay lại", "Ở lại");
        if (result != StudioConfirmResult.Primary) return;
        StopTimers();
        Step = CheckoutStep.Plans;
    }

    // ─── Confirm overlay ───────────────────────────────────────────────────────

    private Task<StudioConfirmResult> RequestConfirmAsync(
        string title, string message,
        string primaryText, string cancelText)
    {
        // A confirmation still open is answered as Cancel so its caller is not left waiting
        // forever.
        _confirmTcs?.TrySetResult(StudioConfirmResult.Cancel);
        var tcs = new TaskCompletionSource<StudioConfirmResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _confirmTcs = tcs;

        ConfirmTitle = title;
        ConfirmMessage = message;
        ConfirmPrimaryText = primaryText;
        ConfirmSecondaryText = "";
        ConfirmCancelText = cancelText;
        ConfirmShowCancel = true;
        ConfirmPrimaryIsDanger = false;
        ConfirmShowDetails = false;
        ShowConfirmOverlay = true;
        return tcs.Task;
    }

    [RelayCommand]
    private void ConfirmPrimary() => CompleteConfirm(StudioConfirmResult.Primary);

    [RelayCommand]
    private void ConfirmSecondary() => CompleteConfirm(StudioConfirmResult.Secondary);

    [RelayCommand]
    private void ConfirmCancel() => CompleteConfirm(StudioConfirmResult.Cancel);

    private void CompleteConfirm(StudioConfirmResult result)
    {
        ShowConfirmOverlay = false;
        ConfirmShowDetails = false;
        // The field is cleared before completing, so a new request started by the resumed caller
        // is not wiped out.
        var tcs = _confirmTcs;
        _confirmTcs = null;
        tcs?.TrySetResult(result);
    }

    [RelayCommand]
    private void OpenGateway()
    {
        // Opens the gateway only when the https check in ShowPayment passed.
        if (Checkout is { CheckoutUrl: { } url } && HasGatewayUrl)
        {
            OpenUrl(url);
        }
    }

    [RelayCommand]
    private void CopyText(object? value)
    {
        // Formattable values use the invariant culture, so a number such as 1234567 is copied
        // without Vietnamese separators.
        var text = value is IFormattable f
            ? f.ToString(null, CultureInfo.InvariantCulture)
            : value?.ToString();
        if (string.IsNullOrEmpty(text)) return;
        // Clipboard access can throw when another process holds the clipboard; the hint then asks
        // the user to copy by hand.
        try
        {
            Clipboard.SetText(text);
            CopyHint = "Đã sao chép “" + text + "”";
        }
        catch
        {
            CopyHint = "Không sao chép được — vui lòng chọn và copy thủ công.";
        }
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        // Manual check goes through the same guards, so it does nothing while a poll is in flight
        // or off the payment step.
        await PollOrderAsync();
    }

    private void StopTimers()
    {
        _poll.Stop();
        _clock.Stop();
        // Also stops the success auto-close, so disposing during the countdown prevents
        // RequestClose from being called.
        _successClose?.Stop();
    }

    public void Dispose()
    {
        StopTimers();
        RequestClose = null;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the system open web and mailto links in the default handler; a
            // launch failure is ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Không mở được trình duyệt thì thôi.
        }
    }

    /// <summary>
    /// Order used for the no-downgrade rule; codes are compared in lower case and unknown codes
    /// rank 0.
    /// </summary>
    private static int Rank(string plan) => (plan ?? "").ToLowerInvariant() switch
    {
        "free" => 10,
        "premium" => 20,
        "enterprise" => 50,
        "internal-dev" => 90,
        _ => 0,
    };

    /// <summary>
    /// Any unrecognised code, including null, is shown as Free.
    /// </summary>
    private static string PlanName(string plan) => (plan ?? "").ToLowerInvariant() switch
    {
        "premium" => "Premium",
        "enterprise" => "Enterprise",
        "internal-dev" => "Internal",
        _ => "Free",
    };

    /// <summary>
    /// Maps day counts to period labels: 365 gives "12 tháng", 180 "6 tháng" and 30 "1 tháng";
    /// other counts, such as 90, print as days, and null prints nothing.
    /// </summary>
    private static string PeriodName(int? days) => days switch
    {
        >= 360 => "12 tháng",
        >= 150 and <= 200 => "6 tháng",
        >= 28 and <= 31 => "1 tháng",
        _ when days is { } d => $"{d} ngày",
        _ => "",
    };

    private static string FreeTrialDetail(ApiWorkspaceBilling billing)
    {
        // An expired status wins over any end date; with neither, the default seven-day trial text
        // is shown.
        if (billing.PlanStatus == "expired")
        {
            return "Hết dùng thử";
        }

        if (billing.CurrentPeriodEnd is { } end)
        {
            return $"Dùng thử đến {end.ToLocalTime().ToString("dd/MM/yyyy", Vi)}";
        }

        return "Dùng thử 7 ngày";
    }

    /// <summary>
    /// Only premium cards list extra features; every other plan gets an empty list.
    /// </summary>
    private static IReadOnlyList<string> PlanFeatures(string plan) => (plan ?? "").ToLowerInvariant() switch
    {
        "premium" =>
        [
            "Nhiều thiết bị dùng cùng lúc",
            "Đầy đủ AI: giọng đọc, trả lời bình luận",
            "Gia hạn cộng dồn vào thời hạn còn lại",
        ],
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// e.g. 1500000 gives "1.500.000 ₫".
    /// </summary>
    private static string Vnd(long amount) => amount.ToString("N0", Vi) + " ₫";

    /// <summary>
    /// Maps server error codes carried in the exception message to Vietnamese text. Messages
    /// starting with "API error" keep their text behind a server-error prefix, and anything else is
    /// shown as is.
    /// </summary>
    private static string Describe(Exception ex) => ex.Message switch
    {
        "PLAN_DOWNGRADE_NOT_ALLOWED" => "Không thể mua gói thấp hơn gói hiện tại.",
        "SKU_NOT_FOUND" => "Gói không còn bán.",
        "FORBIDDEN" => "Bạn không có quyền mua cho workspace này.",
        "ORDER_NOT_PENDING" => "Đơn không còn ở trạng thái chờ thanh toán.",
        "ORDER_ALREADY_PAID" => "Đơn đã được thanh toán.",
        "SIMULATION_DISABLED" => "Máy chủ không bật chế độ giả lập thanh toán.",
        "SIMULATION_FAILED" => "Giả lập thanh toán thất bại (xem log API).",
        "INVALID_QUANTITY" => "Số lượng không hợp lệ (tối đa 100 bước mỗi đơn).",
        string m when m.StartsWith("API error", StringComparison.Ordinal) => "Máy chủ lỗi: " + m,
        _ => ex.Message,
    };
}
