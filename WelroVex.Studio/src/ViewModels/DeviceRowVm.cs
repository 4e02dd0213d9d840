using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Một thiết bị trong cửa sổ Quản lý thiết bị.
/// Chỉ <see cref="IsChecked"/> là thay đổi sau khi dựng (người dùng tích chọn).
/// </summary>
public sealed partial class DeviceRowVm : ObservableObject
{
    public DeviceRowVm(ApiActiveDevice device) => Device = device;

    public ApiActiveDevice Device { get; }

    public string DeviceId => Device.DeviceId;

    public string Name =>
        string.IsNullOrWhiteSpace(Device.DeviceName) ? "Thiết bị không tên" : Device.DeviceName;

    public bool IsLive => Device.IsLive;

    public bool IsCurrent => Device.IsCurrent;

    public string Detail
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Device.UserEmail))
                parts.Add(Device.UserEmail!);
            // The activity part is always added, so Detail is never empty even when there is no
            // email.
            parts.Add("hoạt động " + Ago(Device.LastSeenAt));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Spans under a minute, including timestamps in the future, show "vừa xong". Minutes and hours
    /// are truncated, so 90 minutes shows "1 giờ trước". From one day on it falls back to the local
    /// date and time.
    /// </summary>
    private static string Ago(System.DateTimeOffset t)
    {
        var d = System.DateTimeOffset.UtcNow - t;
        if (d < System.TimeSpan.FromMinutes(1)) return "vừa xong";
        if (d < System.TimeSpan.FromHours(1)) return $"{(int)d.TotalMinutes} phút trước";
        if (d < System.TimeSpan.FromDays(1)) return $"{(int)d.TotalHours} giờ trước";
        return t.LocalDateTime.ToString("dd/MM HH:mm");
    }

    /// <summary>Được người dùng tích chọn — dòng được tích sẽ bị thu hồi.</summary>
    [ObservableProperty]
    private bool _isChecked;
}
