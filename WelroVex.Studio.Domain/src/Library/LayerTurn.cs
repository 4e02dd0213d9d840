using WelroVex.Studio.Domain.Broadcast;

namespace WelroVex.Studio.Domain.Library;

/// <summary>Xoay per-layer. Chuẩn hoá góc về dải (-180, 180], snap về góc vuông khi gần (giữ Shift để snap theo bước 15°), và gắn góc + pivot vào <see cref="SetTransformRequest"/>.</summary>
public sealed record LayerTurn(double Degrees, double? PivotX = null, double? PivotY = null)
{
    public bool IsTurned => Math.Abs(Degrees) > 0.01;
    public const double SnapToRightAngle = 4;
    public const double ShiftStep = 15;

    public static double Normalize(double degrees)
    {
        if (double.IsNaN(degrees) || double.IsInfinity(degrees)) return 0;
        // % keeps the dividend's sign: -190 % 360 = -190, then +360 gives 170. 540 gives 180,
        // which stays.
        var d = degrees % 360;
        if (d > 180) d -= 360;
        else if (d <= -180) d += 360;
        d = Math.Round(d, 1);
        // A result within ±0.05 of zero returns 0, which also turns -0.0 into 0.
        return Math.Abs(d) < 0.05 ? 0 : d;
    }

    public static double Snap(double degrees, bool shift)
    {
        if (shift) return Normalize(Math.Round(degrees / ShiftStep) * ShiftStep);
        var nearest = Math.Round(degrees / 90.0) * 90.0;
        // Within 4° of a right angle it snaps: 93 becomes 90, while 95 stays 95.
        return Normalize(Math.Abs(degrees - nearest) <= SnapToRightAngle ? nearest : degrees);
    }

    /// <summary>Copy transform gốc + góc xoay + pivot (tuyệt đối canvas pixel) — không mutate request đã caller tạo.</summary>
    public SetTransformRequest ApplyTo(SetTransformRequest request, double canvasW, double canvasH)
    {
        // An unturned layer returns the same request instance. Pivots are fractions scaled to
        // pixels, so 0.5 on 1920 gives 960.
        if (!IsTurned) return request;
        return request with
        {
            Rotation = Degrees,
            PivotX = PivotX is { } px ? px * canvasW : null,
            PivotY = PivotY is { } py ? py * canvasH : null,
        };
    }
}
