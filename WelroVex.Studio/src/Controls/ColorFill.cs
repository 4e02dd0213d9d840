/*
 * Converts color-picker strings between text and WPF brushes. A value is "none", a
 * "linear(angle,c1,c2)" gradient, or a hex color. Parse sorts it into a ColorFill record and fills
 * unreadable parts with fixed defaults, and Format writes the record back as text. ToBrush and
 * Swatch paint any value as a frozen brush. NormalizeHex underlies every path, turning hex into
 * uppercase "#AARRGGBB" or null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace WelroVex.Studio.Controls;

public readonly record struct ColorFill(ColorFillKind Kind, string Color1, string Color2, int Angle)
{
    public const string NoneValue = "none";

    public static bool IsNone(string? value) => string.Equals(value?.Trim(), NoneValue, StringComparison.OrdinalIgnoreCase);

    public static bool IsGradient(string? value) =>
        value is not null && value.TrimStart().StartsWith("linear(", StringComparison.OrdinalIgnoreCase);

    public static string Linear(int angle, string c1, string c2) =>
        $"linear({NormalizeAngle(angle)},{NormalizeHex(c1) ?? "#FFFFFFFF"},{NormalizeHex(c2) ?? "#FFFFFFFF"})";

    /// <summary>
    /// The second modulo keeps negatives in 0..359: -90 % 360 is -90, plus 360 is 270, and 270 %
    /// 360 stays 270.
    /// </summary>
    public static int NormalizeAngle(int angle) => ((angle % 360) + 360) % 360;

    public static ColorFill Parse(string? value)
    {
        if (IsNone(value)) return new ColorFill(ColorFillKind.None, "#FFFFFFFF", "#FFFF5C8D", 90);
        if (IsGradient(value))
        {
            var trimmed = value!.Trim();
            // Takes the text after the first '(' and drops trailing ')', so "linear(45, #112233,
            // #445566)" splits into "45", "#112233" and "#445566".
            var args = trimmed[(trimmed.IndexOf('(') + 1)..].TrimEnd(')').Split(',',
                StringSplitOptions.TrimEntries);
            if (args.Length == 3 &&
                int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var a))
                return new ColorFill(ColorFillKind.Linear, NormalizeHex(args[1]) ?? "#FFFFFFFF",
                    NormalizeHex(args[2]) ?? "#FFFF5C8D", NormalizeAngle(a));
        }
        // A gradient with the wrong argument count or a non-integer angle also lands here;
        // NormalizeHex rejects the whole "linear(...)" text, so it becomes a white solid.
        return new ColorFill(ColorFillKind.Solid, NormalizeHex(value) ?? "#FFFFFFFF", "#FFFF5C8D", 90);
    }

    public string Format() => Kind switch
    {
        ColorFillKind.None => NoneValue,
        ColorFillKind.Linear => Linear(Angle, Color1, Color2),
        _ => Color1,
    };

    /// <summary>Solid hex for label colors: the first stop when the value is a gradient, null when none/no fill so the
    /// caller keeps its own foreground.</summary>
    public static string? FirstColor(string? value)
    {
        if (IsNone(value)) return null;
        return IsGradient(value) ? Parse(value!).Color1 : NormalizeHex(value);
    }

    public static string? NormalizeHex(string? hex)
    {
        var clean = (hex ?? "").Trim().TrimStart('#');
        // Only 6 or 8 hex digits pass; three-digit shorthand or any other character gives null.
        if (clean.Length is not (6 or 8) || !clean.All(Uri.IsHexDigit)) return null;
        // Six digits gain an opaque alpha byte: "#1a2b3c" becomes "#FF1A2B3C".
        return "#" + (clean.Length == 6 ? "FF" + clean : clean).ToUpperInvariant();
    }

    public static Color ToColor(string? hex, Color fallback)
    {
        var normalized = NormalizeHex(hex);
        if (normalized is null) return fallback;
        // The normalized text always has eight hex digits, so it fits a uint and the shifts below
        // take alpha, red, green and blue in that order.
        var value = uint.Parse(normalized[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    /// <summary>Paints a picker value: solid for a color, a gradient at the given angle for linear(), and for "none"
    /// the supplied brush (transparent when none is given).</summary>
    public static Brush ToBrush(string? value, Color fallback, Brush? noneBrush = null)
    {
        var fill = Parse(value);
        Brush brush = fill.Kind switch
        {
            ColorFillKind.None => noneBrush ?? Brushes.Transparent,
            ColorFillKind.Linear => new LinearGradientBrush(ToColor(fill.Color1, fallback), ToColor(fill.Color2, fallback), fill.Angle),
            _ => new SolidColorBrush(ToColor(value, fallback)),
        };
        // The caller's noneBrush may already be frozen, so the check avoids freezing it twice.
        if (brush.CanFreeze && !brush.IsFrozen) brush.Freeze();
        return brush;
    }

    public static Brush NoneSwatch { get; } = BuildNoneSwatch();

    private static Brush BuildNoneSwatch()
    {
        var drawings = new DrawingGroup();
        // Drawn in a unit square that Stretch.Fill scales to the target, so the 0.12 pen width
        // stays proportional to the swatch size.
        drawings.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 1, 1))));
        var diagonal = new Pen(new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), 0.12);
        diagonal.Freeze();
        drawings.Children.Add(new GeometryDrawing(null, diagonal,
            new LineGeometry(new Point(1, 0), new Point(0, 1))));
        var brush = new DrawingBrush(drawings) { Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    /// <summary>A fixed swatch for rows such as *_Color: "none" draws the white swatch with a red diagonal.</summary>
    public static Brush Swatch(string? value, Color? fallback = null) =>
        ToBrush(value, fallback ?? Colors.Gray, NoneSwatch);
}

public enum ColorFillKind { Solid, Linear, None }
