using System;

namespace WelroVex.Studio.Services;

/// <summary>
/// Result of creating/reusing a SEPay-backed upgrade checkout on the backend.
/// </summary>
public sealed record ApiCheckout(
    Guid OrderId,
    string SkuCode,
    long AmountVnd,
    string Status,
    string? CheckoutUrl,
    string PaymentHint,
    string? SepayOrderInvoiceNumber,
    DateTimeOffset? ExpiresAt,
    ApiBankTransfer? BankTransfer,
    bool CanSimulatePayment,
    bool Reused,
    string? SepayEnv = null,
    int Quantity = 1,
    long? ListAmountVnd = null,
    long DiscountVnd = 0,
    string? PromotionCode = null,
    string? PromotionName = null,
    bool IncludesSetup = false);

/// <summary>
/// One currently-live marketing promotion, projected for the upgrade-window UI.
/// </summary>
public sealed record ApiPromotionOffer(
    string PromotionCode,
    string Name,
    string Label,
    string? Description,
    string SkuCode,
    long ListAmountVnd,
    long AmountVnd,
    long DiscountVnd,
    int PercentOff,
    DateTimeOffset EndsAt,
    bool IncludesSetup,
    bool Eligible,
    string? Reason);
