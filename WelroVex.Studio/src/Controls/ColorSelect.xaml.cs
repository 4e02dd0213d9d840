/*
 * A color picker control whose string Color value holds a solid hex color, a no-color value or a
 * linear gradient, and which binds two-way by default. Each change to Color runs SyncFromColor,
 * which updates the swatch brush, the hex box and the cached gradient stops, then RefreshPicker
 * redraws the popup tabs, panels and alpha slider. Actions in the popup edit private state (_c1,
 * _c2, _angle, _stop, _gradientMode) and write it back through CommitGradient or by setting Color
 * directly, which enters SyncFromColor again. RebuildPalettes fills the palettes from Presets and
 * AllowNone, and AllowGradient decides whether the gradient tab is shown at all.
 */
using WelroVex.Studio.ViewModels;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WelroVex.Studio.Controls
{
    public partial class ColorSelect : UserControl
    {
        /// <summary>
        /// Defaults to opaque white; every change, whether from a binding or from the control
        /// itself, goes through SyncFromColor.
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(string), typeof(ColorSelect),
            new FrameworkPropertyMetadata("#FFFFFFFF", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnColorChanged));

        /// <summary>
        /// Items that are not ColorPresetVm are dropped when the palettes are rebuilt.
        /// </summary>
        public static readonly DependencyProperty PresetsProperty = DependencyProperty.Register(
            nameof(Presets), typeof(IEnumerable), typeof(ColorSelect),
            new PropertyMetadata(null, (d, _) => ((ColorSelect)d).RebuildPalettes()));

        public static readonly DependencyProperty AllowNoneProperty = DependencyProperty.Register(
            nameof(AllowNone), typeof(bool), typeof(ColorSelect),
            new PropertyMetadata(false, (d, _) => ((ColorSelect)d).RebuildPalettes()));

        /// <summary>
        /// Re-syncs because this flag decides whether the mode tabs show and whether a gradient
        /// Color opens in gradient mode.
        /// </summary>
        public static readonly DependencyProperty AllowGradientProperty = DependencyProperty.Register(
            nameof(AllowGradient), typeof(bool), typeof(ColorSelect),
            new PropertyMetadata(false, (d, _) => ((ColorSelect)d).SyncFromColor()));

        /// <summary>
        /// Read-only key, so only this class can set SwatchBrush, which it does in SyncFromColor.
        /// </summary>
        private static readonly DependencyPropertyKey SwatchBrushKey = DependencyProperty.RegisterReadOnly(
            nameof(SwatchBrush), typeof(Brush), typeof(ColorSelect), new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty SwatchBrushProperty = SwatchBrushKey.DependencyProperty;

        // Bộ màu gradient dựng sẵn
        private static readonly ColorPresetVm[] GradientPresets =
        {
            new(ColorFill.Linear(135, "#FFFF8A3D", "#FFFF5C8D"), "Hoàng hôn"),
            new(ColorFill.Linear(135, "#FFFF5C8D", "#FF9B6BFF"), "Hồng tím"),
            new(ColorFill.Linear(135, "#FF6A11CB", "#FF2575FC"), "Tím đêm"),
            new(ColorFill.Linear(135, "#FF2BC0E4", "#FF3D5AFE"), "Đại dương"),
            new(ColorFill.Linear(135, "#FF4CD787", "#FF2BC0E4"), "Bạc hà"),
            new(ColorFill.Linear(90, "#FFFFD23F", "#FFE53935"), "Lửa"),
            new(ColorFill.Linear(135, "#FFFFD3A5", "#FFFD6585"), "Đào"),
            new(ColorFill.Linear(135, "#FFF7E7A1", "#FFD4A017"), "Vàng kim"),
            new(ColorFill.Linear(90, "#FFFFFFFF", "#FF9E9E9E"), "Bạc"),
            new(ColorFill.Linear(135, "#FF0F2027", "#FF2C5364"), "Đêm"),
        };

        /// <summary>
        /// Eight directions in 45° steps, built per instance because each option's IsSelected
        /// reflects only this control's angle.
        /// </summary>
        private readonly List<AngleOption> _angles;

        /// <summary>
        /// Whether the popup shows the gradient panel; it has effect only while AllowGradient is
        /// true.
        /// </summary>
        private bool _gradientMode;
        /// <summary>
        /// Which gradient stop (1 or 2) the palette clicks, the stop hex box and the alpha slider
        /// edit.
        /// </summary>
        private int _stop = 1;
        /// <summary>
        /// The cached stop colors outlive a switch to solid mode, so going back to the gradient tab
        /// reuses the last second color.
        /// </summary>
        private string _c1 = "#FFFFFFFF";
        private string _c2 = "#FFFF5C8D";
        private int _angle = 135;
        /// <summary>
        /// Chặn vòng lặp phản hồi khi SyncAlphaRow đặt giá trị thanh kéo alpha.
        /// </summary>
        private bool _syncAlpha;

        /// <summary>
        /// The item sources are set after InitializeComponent because the named elements exist only
        /// then; RebuildPalettes and SyncFromColor run again here because any property callbacks
        /// that fired earlier returned at their null guards.
        /// </summary>
        public ColorSelect()
        {
            _angles = new List<AngleOption>
            {
                new(0, "→", "Trái → phải"),
                new(45, "↘", "Chéo xuống phải"),
                new(90, "↓", "Trên → dưới"),
                new(135, "↙", "Chéo xuống trái"),
                new(180, "←", "Phải → trái"),
                new(225, "↖", "Chéo lên trái"),
                new(270, "↑", "Dưới → trên"),
                new(315, "↗", "Chéo lên phải"),
            };

            InitializeComponent();

            AngleRow.ItemsSource = _angles;
            GradientPresetGrid.ItemsSource = GradientPresets;
            RebuildPalettes();
            SyncFromColor();
        }

        public string Color
        {
            get => (string)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public IEnumerable? Presets { get => (IEnumerable?)GetValue(PresetsProperty); set => SetValue(PresetsProperty, value); }
        public bool AllowNone { get => (bool)GetValue(AllowNoneProperty); set => SetValue(AllowNoneProperty, value); }
        public bool AllowGradient { get => (bool)GetValue(AllowGradientProperty); set => SetValue(AllowGradientProperty, value); }
        public Brush SwatchBrush => (Brush)GetValue(SwatchBrushProperty);

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((ColorSelect)d).SyncFromColor();

        // ─── Bảng mẫu màu ──────────────────────────────────────────────
        private void RebuildPalettes()
        {
            // Property callbacks can arrive before InitializeComponent has created the grids; the
            // constructor rebuilds afterwards.
            if (SolidGrid is null)
            {
                return;
            }

            var solid = (Presets?.OfType<ColorPresetVm>() ?? Enumerable.Empty<ColorPresetVm>()).ToList();
            // The no-color entry is prepended only to the solid grid; StopGrid gets real colors
            // only, because a gradient stop cannot be empty.
            SolidGrid.ItemsSource = AllowNone ? new ColorPresetVm[] { new("none", "Không màu") }.Concat(solid).ToList() : solid;
            StopGrid.ItemsSource = solid;
        }

        // ─── Đồng bộ Color → UI ────────────────────────────────────────
        private void SyncFromColor()
        {
            // Same early-return guard as RebuildPalettes, for callbacks that arrive before the
            // template parts exist.
            if (HexInput is null)
            {
                return;
            }

            var fill = ColorFill.Parse(Color);

            SetValue(SwatchBrushKey, ColorFill.Swatch(Color, Colors.White));

            // The text is left alone while the user is typing in the box, so an outside Color
            // update does not overwrite what they are entering.
            if (!HexInput.IsKeyboardFocusWithin)
            {
                HexInput.Text = fill.Kind switch
                {
                    ColorFillKind.None => "Không màu",
                    ColorFillKind.Linear => $"Gradient {fill.Angle}°",
                    _ => fill.Color1,
                };
            }

            // A solid Color leaves _c1 and _c2 untouched, keeping the last gradient ready for the
            // gradient tab.
            if (fill.Kind == ColorFillKind.Linear)
            {
                _c1 = fill.Color1;
                _c2 = fill.Color2;
                _angle = fill.Angle;
            }
            else if (fill.Kind == ColorFillKind.None)
            {
                _c1 = fill.Color1;
            }

            // Chỉ đổi chế độ khi bảng màu đang đóng
            if (!PalettePopup.IsOpen)
            {
                // Otherwise a commit made from inside the popup would flip the visible tab while
                // the user is still editing.
                _gradientMode = fill.Kind == ColorFillKind.Linear && AllowGradient;
            }

            RefreshPicker();
        }

        private void RefreshPicker()
        {
            ModeTabs.Visibility = AllowGradient ? Visibility.Visible : Visibility.Collapsed;

            // Gradient mode needs both the internal flag and AllowGradient, so turning
            // AllowGradient off forces the solid view.
            var grad = _gradientMode && AllowGradient;
            SolidTab.IsChecked = !grad;
            GradientTab.IsChecked = grad;

            SolidPanel.Visibility = grad ? Visibility.Collapsed : Visibility.Visible;
            GradientPanel.Visibility = grad ? Visibility.Visible : Visibility.Collapsed;

            // Kéo thanh alpha theo màu đang chọn.
            SyncAlphaRow(grad);

            // The gradient controls are updated only when they are visible.
            if (!grad)
            {
                return;
            }

            GradientPreview.Background = ColorFill.ToBrush(ColorFill.Linear(_angle, _c1, _c2), Colors.White);
            Stop1Swatch.Background = ColorFill.ToBrush(_c1, Colors.White);
            Stop2Swatch.Background = ColorFill.ToBrush(_c2, Colors.White);

            // These fallbacks apply when the theme resources cannot be found.
            var accent = (TryFindResource("Brush.Accent") as Brush) ?? Brushes.HotPink;
            var border = (TryFindResource("Brush.Border") as Brush) ?? Brushes.Gray;
            Stop1.BorderBrush = _stop == 1 ? accent : border;
            Stop2.BorderBrush = _stop == 2 ? accent : border;
            StopLabel.Text = _stop == 1 ? "Màu 1" : "Màu 2";

            // The stop hex box is not rewritten while it has focus, so partial input survives.
            if (!StopHex.IsKeyboardFocusWithin)
            {
                StopHex.Text = _stop == 1 ? _c1 : _c2;
            }

            // AngleOption raises a change only when IsSelected really changes, so only the old and
            // new angles update.
            foreach (var opt in _angles)
            {
                opt.IsSelected = opt.Angle == _angle;
            }
        }

        // ─── Alpha ─────────────────────────────────────────────────────
        /// <summary>
        /// #AARRGGBB → 0..100 (phần trăm độ đục).
        /// </summary>
        private static int AlphaPercent(string hex)
        {
            // For example "#80FF0000" gives alpha 0x80 = 128 and 128 / 2.55 ≈ 50.2, so 50; "FF"
            // gives 255 / 2.55 = 100.
            var n = ColorFill.NormalizeHex(hex);
            if (n is null)
            {
                // Text that cannot be normalized counts as fully opaque.
                return 100;
            }

            var alpha = System.Convert.ToInt32(n.Substring(1, 2), 16);
            return (int)System.Math.Round(alpha / 2.55);
        }

        private static string WithAlpha(string hex, int pct)
        {
            var n = ColorFill.NormalizeHex(hex) ?? "#FFFFFFFF";
            // The percent is clamped to 0..100 and scaled to 0..255, for example 100 → 255 → "FF",
            // so WithAlpha("#80FF0000", 100) gives "#FFFF0000"; n[3..] drops "#" and the two old
            // alpha digits.
            var alpha = (int)System.Math.Round(System.Math.Clamp(pct, 0, 100) * 2.55);
            return "#" + alpha.ToString("X2") + n[3..];
        }

        private void SyncAlphaRow(bool grad)
        {
            // The basis is the stop being edited in gradient mode, otherwise the first color of
            // Color; a no-color value gives null, which disables the row.
            string? basis = grad ? (_stop == 1 ? _c1 : _c2) : ColorFill.IsNone(Color) ? null : ColorFill.FirstColor(Color);

            AlphaRow.IsEnabled = basis is not null;
            AlphaRow.Opacity = basis is null ? 0.5 : 1;

            var pct = basis is null ? 100 : AlphaPercent(basis);
            // Setting the slider raises OnAlphaChanged, and the flag makes it return so a display
            // refresh is not written back into Color; finally clears the flag even if the setter
            // throws.
            _syncAlpha = true;
            try
            {
                AlphaSlider.Value = pct;
            }
            finally
            {
                _syncAlpha = false;
            }

            AlphaValue.Text = pct + "%";
        }

        private void OnAlphaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // AlphaValue is also null if the slider raises ValueChanged during
            // InitializeComponent.
            if (_syncAlpha || AlphaValue is null)
            {
                return;
            }

            var pct = (int)System.Math.Round(e.NewValue);
            AlphaValue.Text = pct + "%";

            // In gradient mode only the selected stop gets the new alpha, and CommitGradient
            // rebuilds Color from both stops.
            if (_gradientMode && AllowGradient)
            {
                if (_stop == 1)
                {
                    _c1 = WithAlpha(_c1, pct);
                }
                else
                {
                    _c2 = WithAlpha(_c2, pct);
                }

                CommitGradient();
                return;
            }

            // This sets Color to a solid value built from the first color, even when Color held a
            // gradient; a no-color value is left as it is.
            if (!ColorFill.IsNone(Color) && ColorFill.FirstColor(Color) is { } c)
            {
                Color = WithAlpha(c, pct);
            }
        }

        /// <summary>
        /// Độ đục của màu đang chọn (theo dõi chế độ của bảng).
        /// </summary>
        private int CurrentAlphaFor(bool grad)
        {
            // A no-color value counts as 100 percent, so picking a swatch from it gives an opaque
            // color.
            if (!grad)
            {
                return ColorFill.IsNone(Color) ? 100 : AlphaPercent(ColorFill.FirstColor(Color));
            }

            return AlphaPercent(_stop == 1 ? _c1 : _c2);
        }

        // ─── Ghi giá trị ───────────────────────────────────────────────
        private void CommitGradient()
        {
            // Color is only written when the gradient text really differs (ignoring case), which
            // avoids a needless write and SyncFromColor pass; RefreshPicker still runs because the
            // stop or slider view may have changed.
            var css = ColorFill.Linear(_angle, _c1, _c2);
            if (!string.Equals(css, Color, System.StringComparison.OrdinalIgnoreCase))
            {
                Color = css;
            }

            RefreshPicker();
        }

        // ─── Sự kiện giao diện ─────────────────────────────────────────
        private void OnSwatchClick(object sender, RoutedEventArgs e)
            => PalettePopup.IsOpen = !PalettePopup.IsOpen;

        /// <summary>
        /// Each opening takes the mode from the current Color and starts editing at stop 1,
        /// discarding the tab and stop chosen during the last opening.
        /// </summary>
        private void OnPopupOpened(object? sender, System.EventArgs e)
        {
            _gradientMode = AllowGradient && ColorFill.IsGradient(Color);
            _stop = 1;
            RefreshPicker();
        }

        private void OnSolidTabClick(object sender, RoutedEventArgs e)
        {
            _gradientMode = false;
            // Switching to solid collapses a gradient to its first stop.
            if (ColorFill.IsGradient(Color))
            {
                Color = _c1;
            }

            RefreshPicker();
        }

        private void OnGradientTabClick(object sender, RoutedEventArgs e)
        {
            _gradientMode = true;
            // A solid Color becomes the first stop and the gradient is committed at once, so the
            // switch changes Color immediately.
            if (!ColorFill.IsGradient(Color))
            {
                var first = ColorFill.FirstColor(Color);
                if (first is not null)
                {
                    _c1 = first;
                }

                // If the first color matches the cached second stop, a fixed second color is used
                // so the gradient is not a single flat color.
                if (string.Equals(_c1, _c2, System.StringComparison.OrdinalIgnoreCase))
                {
                    _c2 = "#FF9B6BFF";
                }

                CommitGradient();
            }
            else
            {
                // Color is already a gradient, so only the view needs redrawing.
                RefreshPicker();
            }
        }

        private void OnPresetClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: ColorPresetVm preset })
            {
                return;
            }

            e.Handled = true;   // chặn kéo cửa sổ (WindowChrome)

            if (_gradientMode && AllowGradient)
            {
                // A gradient stop cannot be "no color", so that swatch is ignored here.
                if (preset.IsNone)
                {
                    return;
                }

                // The new stop keeps the alpha of the stop it replaces.
                var alpha = CurrentAlphaFor(grad: true);
                if (_stop == 1)
                {
                    _c1 = WithAlpha(preset.Hex, alpha);
                }
                else
                {
                    _c2 = WithAlpha(preset.Hex, alpha);
                }

                CommitGradient();
            }
            else
            {
                // Giữ nguyên độ đục của màu đang chọn, chỉ đổi hue:
                // không reset về 100 sau mỗi lần pick swatch.
                Color = preset.IsNone ? preset.Hex : WithAlpha(preset.Hex, CurrentAlphaFor(grad: false));
                // A solid pick closes the popup, while gradient picks keep it open so the other
                // stop can be edited.
                PalettePopup.IsOpen = false;
            }
        }

        private void OnGradientPresetClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: ColorPresetVm preset })
            {
                return;
            }

            e.Handled = true;   // chặn kéo cửa sổ (WindowChrome)

            // The preset's angle and both stops replace the current ones, and the selected stop is
            // left unchanged.
            var fill = ColorFill.Parse(preset.Hex);
            _c1 = fill.Color1;
            _c2 = fill.Color2;
            _angle = fill.Angle;
            CommitGradient();
        }

        private void OnStop1Click(object sender, MouseButtonEventArgs e) { _stop = 1; RefreshPicker(); }
        private void OnStop2Click(object sender, MouseButtonEventArgs e) { _stop = 2; RefreshPicker(); }

        /// <summary>
        /// Swapping the stops reverses the gradient's direction without changing the angle.
        /// </summary>
        private void OnSwapClick(object sender, RoutedEventArgs e)
        {
            (_c1, _c2) = (_c2, _c1);
            CommitGradient();
        }

        private void OnAngleClick(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: AngleOption opt })
            {
                return;
            }

            _angle = opt.Angle;
            CommitGradient();
        }

        private void OnStopHexKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            CommitStopHex();
            // Marks the Enter key handled so other handlers do not act on it.
            e.Handled = true;
        }

        private void OnStopHexLostFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitStopHex();

        /// <summary>
        /// Valid text replaces the selected stop and commits; the box is then rewritten with the
        /// stop's normalized or unchanged value, so rejected text is reverted.
        /// </summary>
        private void CommitStopHex()
        {
            var n = ColorFill.NormalizeHex(StopHex.Text);
            if (n is not null)
            {
                if (_stop == 1)
                {
                    _c1 = n;
                }
                else
                {
                    _c2 = n;
                }

                CommitGradient();
            }

            StopHex.Text = _stop == 1 ? _c1 : _c2;
        }

        private void OnHexKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            CommitHex();
            e.Handled = true;
        }

        private void OnHexLostFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitHex();

        private void CommitHex()
        {
            var n = ColorFill.NormalizeHex(HexInput.Text);
            // Invalid text or an unchanged value leaves Color as it is.
            if (n is not null && !string.Equals(n, Color, System.StringComparison.OrdinalIgnoreCase))
            {
                Color = n;
            }

            // SyncFromColor runs in every case and rewrites the box from Color once it no longer
            // has keyboard focus.
            SyncFromColor();
        }

        /// <summary>Một góc trên bộ chọn gradient.</summary>
        public sealed class AngleOption : INotifyPropertyChanged
        {
            private bool _isSelected;

            public AngleOption(int angle, string glyph, string tip)
            {
                Angle = angle;
                Glyph = glyph;
                Tip = tip;
            }

            public int Angle { get; }
            public string Glyph { get; }
            public string Tip { get; }

            /// <summary>
            /// Setting the same value raises nothing, so RefreshPicker's loop only notifies the
            /// angles whose state changes.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value)
                    {
                        return;
                    }

                    _isSelected = value;
                    Raise();
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the calling property's name, here "IsSelected".
            /// </summary>
            private void Raise([CallerMemberName] string? n = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
