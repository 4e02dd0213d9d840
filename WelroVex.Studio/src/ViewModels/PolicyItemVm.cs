using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Application.Streaming;

namespace WelroVex.Studio.ViewModels;

/// <summary>1 item kiểm tra (preflight) — hiển thị theo Level.</summary>
public sealed class PolicyItemVm
{
    public PolicyItemVm(PolicyPreflight.Item item)
    {
        _item = item;
        Code = item.Code;
        Text = item.Text;
    }
    public string Code { get; }
    public string Text { get; }
    /// <summary>
    /// A single Level sets at most one of these flags. Any other Level value leaves all three
    /// false.
    /// </summary>
    public bool IsAdjust => _item.Level == PolicyPreflight.Level.Adjust;
    public bool IsWarn => _item.Level == PolicyPreflight.Level.Warn;
    public bool IsBlock => _item.Level == PolicyPreflight.Level.Block;
    private PolicyPreflight.Item _item;
}

/// <summary>1 dòng teleprompter — số thứ tự, nội dung, tên SP nếu có. <see cref="IsCurrent"/> =
/// dòng đang hiển thị trên cửa sổ trình chiếu (đồng bộ từng cuộn).</summary>
public sealed partial class TeleprompterLineVm : ObservableObject
{
    public TeleprompterLineVm(int number, string text, string productName)
    {
        Number = number;
        Text = text;
        // A null name becomes "", so HasProduct and bindings never see null.
        ProductName = productName ?? "";
    }

    public int Number { get; }
    public string Text { get; }
    public string ProductName { get; }
    public bool HasProduct => !string.IsNullOrWhiteSpace(ProductName);

    /// <summary>
    /// The generated IsCurrent property raises change notification, so the highlight follows the
    /// synced scroll.
    /// </summary>
    [ObservableProperty] private bool _isCurrent;
}
