/*
 * Connects a MainViewModel to WPF keyboard input, a LiveCharts chart and a system-wide F15 hotkey.
 * The constructor assigns the view model. On Loaded, the window subscribes to view-model property
 * and collection changes so that grid sections and a 120-sample sliding X window stay in sync. The
 * _chartFollowing flag is shared state. New samples move the window only while it is true.
 * Recording start and a double-click set it, and the mouse wheel recomputes it. The voltage and
 * current text boxes are filtered character by character in InsertChar, stepped one digit at a
 * time by AdjustField, and sent to the view model when they lose focus.
 */
using BRAVINO.ViewModels;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;

namespace BRAVINO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Id passed to RegisterHotKey, matched against the WM_HOTKEY wParam in WndProc, and used
        /// again by UnregisterHotKey in OnClosed.
        /// </summary>
        private const int HotkeyId = 9001;
        /// <summary>
        /// Windows virtual-key code for F15. It is registered with fsModifiers 0, so the key alone
        /// triggers the hotkey.
        /// </summary>
        private const uint VkF15 = 0x7E;
        /// <summary>
        /// Width of the visible X range in sample indices, kept fixed by AdvanceChartWindow.
        /// </summary>
        private const double ChartViewSize = 120;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Casts DataContext on every access, so it is valid only after the constructor has
        /// assigned a MainViewModel.
        /// </summary>
        private MainViewModel Vm => (MainViewModel)DataContext;

        /// <summary>
        /// When true, the X axis window tracks the newest sample. It is set on recording start and
        /// double-click, and recomputed on every mouse-wheel scroll.
        /// </summary>
        private bool _chartFollowing = true;
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
            // Chart setup waits for Loaded, after InitializeComponent has built TheChart and its
            // axes.
            Loaded += (s, e) =>
            {
                Vm.PropertyChanged += (s2, e2) =>
                {
                    if (e2.PropertyName == nameof(MainViewModel.ShowGridLines) ||
                        e2.PropertyName == nameof(MainViewModel.GridStepX))
                    {
                        ApplyGridLines();
                    }
                    // Only the change to recording true reattaches the window; stopping recording
                    // leaves the view where it is.
                    if (e2.PropertyName == nameof(MainViewModel.IsChartRecording) &&
                        Vm.IsChartRecording)
                    {
                        _chartFollowing = true;
                        AdvanceChartWindow();
                    }
                };
                ApplyGridLines();
                // Gives the axis an explicit 0..120 range instead of an automatic one before any
                // data arrives.
                TheChart.AxisX[0].MinValue = 0;
                TheChart.AxisX[0].MaxValue = ChartViewSize;
                // Every add, remove or reset of CurrentValues reruns AdvanceChartWindow, which
                // returns early unless following.
                Vm.CurrentValues.CollectionChanged += (s2, e2) => AdvanceChartWindow();
            };
        }

        private void AdvanceChartWindow()
        {
            if (!_chartFollowing || TheChart.AxisX.Count == 0) return;
            int count = Vm.CurrentValues.Count;
            // The right edge sits on the last index and the left edge 120 earlier, clamped at 0.
            // With count 50, leftX is 0 and the window is 0..120. With count 200, leftX is 79 and
            // the window is 79..199.
            double leftX = System.Math.Max(0, count - 1 - ChartViewSize);
            TheChart.AxisX[0].MinValue = leftX;
            TheChart.AxisX[0].MaxValue = leftX + ChartViewSize;
        }

        private void ApplyGridLines()
        {
            bool show = Vm.ShowGridLines;
            var axis = TheChart.AxisX[0];
            // Sections are rebuilt from scratch, so a new step or hiding the lines leaves no stale
            // ones.
            axis.Sections.Clear();
            axis.Separator.Step = 1;
            // X separators stay off; the vertical grid lines are drawn as AxisSections instead.
            axis.Separator.IsEnabled = false;
            if (show)
            {
                // A step below 1 is treated as 1 so the loop always advances.
                int step = System.Math.Max(1, Vm.GridStepX);
                // One semi-transparent brush (alpha 0x55) is shared by every section.
                var brush = new SolidColorBrush(Color.FromArgb(0x55, 0x33, 0x44, 0x66));
                int maxIdx = step * 500;
                for (int i = step; i < 65536 && i <= maxIdx; i += step)
                {
                    axis.Sections.Add(new AxisSection
                    {
                        Value = i,
                        StrokeThickness = 1,
                        Stroke = brush,
                        Fill = Brushes.Transparent
                    });
                }
            }
            // Horizontal separators from the Y axes stay enabled whatever ShowGridLines says.
            foreach (var ax in TheChart.AxisY)
                ax.Separator.IsEnabled = true;
            // Redraws at once so the new sections appear without waiting for data.
            TheChart.Update(true, true);
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The handle exists by OnSourceInitialized, and the hook routes WM_HOTKEY messages to
            // WndProc. A registered hotkey fires even when this window lacks focus.
            var hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
            RegisterHotKey(hwnd, HotkeyId, 0, VkF15);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
            {
                // The task is discarded because the window procedure must return synchronously;
                // handled marks the message as consumed.
                _ = Vm.ToggleOutputHotkeyAsync();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space toggles output and F1-F8 apply presets, but neither applies while a TextBox
            // has focus, so typing still works there.
            if (e.Key == Key.Space && !(Keyboard.FocusedElement is TextBox))
            {
                e.Handled = true;
                await Vm.ToggleOutputHotkeyAsync();
            }
            else if (e.Key >= Key.F1 && e.Key <= Key.F8 &&
                     !(Keyboard.FocusedElement is TextBox))
            {
                // F1..F8 map to indices 0..7, so F3 selects QuickPresets[2]. A key beyond the
                // preset count is left unhandled.
                int i = e.Key - Key.F1;
                if (i < Vm.QuickPresets.Count)
                {
                    e.Handled = true;
                    await Vm.ApplyPresetAsync(Vm.QuickPresets[i]);
                }
            }
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Key-up of Space is swallowed under the same condition as in PreviewKeyDown, so the
            // focused element sees neither half of the press.
            if (e.Key == Key.Space && !(Keyboard.FocusedElement is TextBox))
                e.Handled = true;
        }

        private void VoltageInput_GotFocus(object sender, RoutedEventArgs e)
        {
            // The flag stays set until LostFocus. The text is rewritten with the invariant culture
            // so '.' is the decimal point that InsertChar and AdjustField look for.
            Vm.VoltageInputFocused = true;
            var tb = (TextBox)sender;
            tb.Text = Vm.SetVoltage.ToString(Vm.VoltageFormat,
                System.Globalization.CultureInfo.InvariantCulture);
            // SelectAll is queued at Background priority so it runs after the current focus and
            // input handling has finished.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(tb.SelectAll));
        }

        private async void VoltageInput_LostFocus(object sender, RoutedEventArgs e)
        {
            Vm.VoltageInputFocused = false;
            // The flag is cleared first, then the edited value is sent.
            await Vm.SendVoltageAsync();
        }

        private void VoltageInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Default insertion is blocked; InsertChar edits Text itself, allowing two integer
            // digits for voltage.
            e.Handled = true;
            var tb = (TextBox)sender;
            InsertChar(tb, e.Text, Vm.VoltageFormat, 2);
        }

        private void VoltageInput_KeyDown(object sender, KeyEventArgs e)
        {
            var tb = (TextBox)sender;
            if (e.Key == Key.Enter)
            {
                // Enter moves focus to the window, which raises LostFocus and so sends the value.
                MoveFocusAway();
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Up and Down step the digit at the caret, the same as the arrow buttons.
                AdjustField(tb, e.Key == Key.Up ? 1 : -1, true);
                e.Handled = true;
            }
        }

        private void VoltageInput_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
        private void VoltageUp_Click(object sender, RoutedEventArgs e) =>
            AdjustField(VoltageInput, 1, true);
        private void VoltageDown_Click(object sender, RoutedEventArgs e) =>
            AdjustField(VoltageInput, -1, true);

        // ---------------- CURRENT ----------------
        private void CurrentInput_GotFocus(object sender, RoutedEventArgs e)
        {
            Vm.CurrentInputFocused = true;
            var tb = (TextBox)sender;
            tb.Text = Vm.SetCurrent.ToString(Vm.CurrentFormat,
                System.Globalization.CultureInfo.InvariantCulture);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(tb.SelectAll));
        }

        private async void CurrentInput_LostFocus(object sender, RoutedEventArgs e)
        {
            Vm.CurrentInputFocused = false;
            await Vm.SendCurrentAsync();
        }

        private void CurrentInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = true;
            var tb = (TextBox)sender;
            // One integer digit is allowed when MaxCurrent is at most 9.999, otherwise two: 5
            // gives 1, and 10 gives 2.
            int intDigits = Vm.MaxCurrent <= 9.999 ? 1 : 2;
            InsertChar(tb, e.Text, Vm.CurrentFormat, intDigits);
        }

        private void CurrentInput_KeyDown(object sender, KeyEventArgs e)
        {
            var tb = (TextBox)sender;
            if (e.Key == Key.Enter)
            {
                MoveFocusAway();
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // false selects the current format, maximum and apply method.
                AdjustField(tb, e.Key == Key.Up ? 1 : -1, false);
                e.Handled = true;
            }
        }

        private void CurrentInput_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
        private void CurrentUp_Click(object sender, RoutedEventArgs e) =>
            AdjustField(CurrentInput, 1, false);
        private void CurrentDown_Click(object sender, RoutedEventArgs e) =>
            AdjustField(CurrentInput, -1, false);

        // ---------------- INPUT HELPERS ----------------
        private void MoveFocusAway() => Keyboard.Focus(this);

        /// <summary>
        /// Changes the digit at the caret. The integer part moves as a whole number clamped to
        /// 0..floor(max), while a decimal digit wraps 0-9 without carry. The result goes through
        /// ApplyVoltageText or ApplyCurrentText rather than being written to tb.Text.
        /// </summary>
        private void AdjustField(TextBox tb, int sign, bool isVoltage)
        {
            string format = isVoltage ? Vm.VoltageFormat : Vm.CurrentFormat;
            string text = tb.Text;
            // Text without '.' is replaced by the formatted set value. If the format still gives
            // no '.', the method returns below.
            if (!text.Contains('.'))
                text = (isVoltage ? Vm.SetVoltage : Vm.SetCurrent).ToString(format,
                    System.Globalization.CultureInfo.InvariantCulture);
            int dot = text.IndexOf('.');
            if (dot < 0) return;
            int caret = System.Math.Max(0, System.Math.Min(tb.CaretIndex, text.Length));
            int target;            // index of the digit being changed
            // A caret at the end targets the last character, and a caret just before '.' targets
            // the digit to its left. In "12.34" with the caret at 2, the target is index 1, the
            // '2'.
            if (caret >= text.Length) target = text.Length - 1;
            else if (text[caret] == '.') target = caret - 1;
            else target = caret;
            if (target < 0 || !char.IsDigit(text[target])) return;
            string newText;
            if (target < dot)
            {
                // The whole integer part changes, not just one digit: "12.34" up gives "13.34".
                // Unparsable text counts as 0.
                if (!int.TryParse(text.Substring(0, dot), out int whole)) whole = 0;
                double max = isVoltage ? Vm.MaxVoltage : Vm.MaxCurrent;
                // The upper bound is floor(max): MaxVoltage 30.5 allows at most 30. Math.Clamp
                // needs that bound to be at least 0.
                whole = System.Math.Clamp(whole + sign, 0, (int)System.Math.Floor(max));
                newText = whole + text.Substring(dot, text.Length - dot);
            }
            else
            {
                // Adding 10 keeps the value non-negative before the modulo. For 9 up, (9+1+10)%10
                // is 0; for 0 down, (0-1+10)%10 is 9. Neighbouring digits never change.
                int d = (text[target] - '0' + sign + 10) % 10;
                var arr = text.ToCharArray();
                arr[target] = (char)('0' + d);
                newText = new string(arr);
            }
            if (isVoltage) Vm.ApplyVoltageText(newText);
            else Vm.ApplyCurrentText(newText);
            // The caret is restored after the view model has updated the text, clamped because the
            // text can shrink, for example "10.00" down to "9.00".
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(() =>
                    tb.CaretIndex = System.Math.Min(caret, tb.Text.Length)));
        }

        /// <summary>Inserts typed char treating '.' as the decimal point; no auto padding.</summary>
        private static void InsertChar(TextBox tb, string ch, string format, int intDigits)
        {
            // Only single-character input is handled; longer compositions are dropped.
            if (ch.Length != 1) return;
            char c = ch[0];
            // A comma is accepted as the decimal point.
            if (c == ',') c = '.';
            if (!char.IsDigit(c) && c != '.') return;
            // "F2" allows 2 decimals, and any other format string allows 3.
            int maxDec = format == "F2" ? 2 : 3;
            int selStart = tb.SelectionStart;
            int selLen = tb.SelectionLength;
            string left = tb.Text.Substring(0, selStart);
            string right = tb.Text.Substring(selStart + selLen);
            // merged is the text with the selection removed, which is what the typed character
            // would replace.
            string merged = left + right;
            int dot = merged.IndexOf('.');
            if (c == '.')
            {
                // A second point is refused. If the selection covered the old point, merged has
                // none, and the new point replaces it.
                if (dot >= 0) return;                 // already has a decimal point
                tb.Text = left + "." + right;
                tb.CaretIndex = selStart + 1;
                return;
            }
            if (dot < 0)
            {
                // pure-integer region: whole part can have at most intDigits digits
                int wholeDigits = merged.Count(char.IsDigit);
                // With intDigits 2, typing "5" into an empty box gives "5", and then "3" gives
                // "53".
                if (wholeDigits < intDigits)
                {
                    tb.Text = left + c + right;
                    tb.CaretIndex = selStart + 1;
                }
                else if (wholeDigits == intDigits && left.Count(char.IsDigit) == intDigits)
                {
                    // cursor at end of the full integer part -> type flows into the
                    // first decimal place: "21" + "5" -> "21.5"
                    tb.Text = left + "." + c + right;
                    tb.CaretIndex = left.Length + 2;
                }
                return;
            }
            // On the integer side of an existing point, a digit is inserted only below intDigits.
            // With intDigits 2, "2.50" with the caret at 0 becomes "72.50", but "21.50" refuses
            // it.
            if (selStart <= dot)
            {
                if (merged.Substring(0, dot).Count(char.IsDigit) >= intDigits) return;
                tb.Text = left + c + right;
                tb.CaretIndex = selStart + 1;
            }
            else
            {
                // On the decimal side, digits are limited to maxDec, so "1.23" under F2 takes no
                // more.
                int decLen = merged.Substring(dot + 1).Count(char.IsDigit);
                if (decLen >= maxDec) return;
                tb.Text = left + c + right;
                tb.CaretIndex = selStart + 1;
            }
        }

        private async void Connect_Click(object sender, RoutedEventArgs e) =>
            await Vm.ConnectAsync();

        private async void Disconnect_Click(object sender, RoutedEventArgs e) =>
            await Vm.DisconnectAsync();

        private async void ToggleOutput_Click(object sender, RoutedEventArgs e) =>
            await Vm.ToggleOutputHotkeyAsync();

        /// <summary>
        /// The sender's DataContext must be a PresetData, or the cast throws.
        /// </summary>
        private async void Preset_Click(object sender, RoutedEventArgs e) =>
            await Vm.ApplyPresetAsync((BRAVINO.Models.PresetData)((FrameworkElement)sender).DataContext);

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog edits this same view model instance directly.
            var win = new SettingsWindow { Owner = this, DataContext = Vm };
            // Any result other than true, such as Cancel or closing the dialog, reloads settings
            // and discards edits made through the shared view model.
            if (win.ShowDialog() != true)
                Vm.ReloadSettings();     // revert if cancelled, re-apply file
        }

        private void TheChart_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // During recording, or with tooltips turned off, the tooltip and both dots are hidden.
            if (Vm.IsChartRecording || !Vm.ShowChartTooltip)
            {
                ChartTooltip.Visibility = Visibility.Collapsed;
                ChartDotGlow.Visibility = Visibility.Collapsed;
                ChartDot.Visibility = Visibility.Collapsed;
                return;
            }
            int count = Vm.CurrentValues.Count;
            if (count == 0)
            {
                ChartTooltip.Visibility = Visibility.Collapsed;
                return;
            }
            // DrawMargin is the plot area inside the chart, which is the basis for mapping pointer
            // positions to indices.
            var drawMargin = TheChart.Model.DrawMargin;
            if (drawMargin == null || drawMargin.Width <= 0)
            {
                ChartTooltip.Visibility = Visibility.Collapsed;
                return;
            }
            var pos = e.GetPosition(TheChart);
            // A pointer left or right of the plot area hides everything.
            if (pos.X < drawMargin.Left || pos.X > drawMargin.Left + drawMargin.Width)
            {
                ChartTooltip.Visibility = Visibility.Collapsed;
                ChartDotGlow.Visibility = Visibility.Collapsed;
                ChartDot.Visibility = Visibility.Collapsed;
                return;
            }
            var axisX = TheChart.AxisX[0];
            double minX = double.IsNaN(axisX.MinValue) ? 0 : axisX.MinValue;
            // A NaN axis limit means automatic, so it is treated as 0 or the last index.
            double maxX = double.IsNaN(axisX.MaxValue) ? Vm.CurrentValues.Count - 1 : axisX.MaxValue;
            // Maps pointer X linearly to the nearest index. With window 79..199, plot left 40,
            // width 600 and pointer at 340: 79 + 300/600*120 = 139.
            int idx = (int)System.Math.Round(minX + (pos.X - drawMargin.Left) /
                drawMargin.Width * (maxX - minX));
            if (idx < 0 || idx >= count)
            {
                ChartTooltip.Visibility = Visibility.Collapsed;
                ChartDotGlow.Visibility = Visibility.Collapsed;
                ChartDot.Visibility = Visibility.Collapsed;
                return;
            }
            idx = System.Math.Clamp(idx, 0, count - 1);
            double cur = Vm.CurrentValues[idx];
            TooltipCurrentText.Text = $"{cur:F3} A";
            // VoltageValues may be shorter than CurrentValues; the voltage line is hidden then.
            if (Vm.VoltageValues.Count > idx)
            {
                TooltipVoltageText.Text = $"{Vm.VoltageValues[idx]:F2} V";
                TooltipVoltageText.Visibility = Visibility.Visible;
            }
            else
            {
                TooltipVoltageText.Visibility = Visibility.Collapsed;
            }
            // Position the glow and highlight dots on the Y series at this index
            var axisY = TheChart.AxisY[0];
            if (axisY != null)
            {
                double rangeY = axisY.ActualMaxValue - axisY.ActualMinValue;
                if (rangeY > 0)
                {
                    // Reverses the index mapping for X. Y is inverted because screen Y grows
                    // downward: the axis minimum sits at the bottom of the plot and the maximum at
                    // the top.
                    double dotX = drawMargin.Left + (idx - minX) / (maxX - minX) * drawMargin.Width;
                    double dotY = drawMargin.Top + drawMargin.Height * (1 - (cur - axisY.ActualMinValue) / rangeY);
                    // The offsets of 11 and 6 shift each element's top-left corner away from the
                    // data point.
                    Canvas.SetLeft(ChartDotGlow, dotX - 11);
                    Canvas.SetTop(ChartDotGlow, dotY - 11);
                    ChartDotGlow.Visibility = Visibility.Visible;
                    Canvas.SetLeft(ChartDot, dotX - 6);
                    Canvas.SetTop(ChartDot, dotY - 6);
                    ChartDot.Visibility = Visibility.Visible;
                }
            }
            // Measuring with unlimited size gives DesiredSize even while the tooltip is still
            // collapsed.
            ChartTooltip.Measure(new System.Windows.Size(
                double.PositiveInfinity, double.PositiveInfinity));
            var mouse = e.GetPosition(ChartTooltipCanvas);
            double w = ChartTooltip.DesiredSize.Width;
            double h = ChartTooltip.DesiredSize.Height;
            // The tooltip sits 14 px right of the pointer and is vertically centred. It flips left
            // when it would overflow the right edge, then is clamped to the top and then the
            // bottom, so the bottom wins if it is taller than the canvas.
            double left = mouse.X + 14;
            double top = mouse.Y - h / 2;
            if (left + w > ChartTooltipCanvas.ActualWidth)
                left = mouse.X - w - 14;
            if (top < 0) top = 0;
            if (top + h > ChartTooltipCanvas.ActualHeight)
                top = ChartTooltipCanvas.ActualHeight - h;
            Canvas.SetLeft(ChartTooltip, left);
            Canvas.SetTop(ChartTooltip, top);
            ChartTooltip.Visibility = Visibility.Visible;
        }

        private void TheChart_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ChartTooltip.Visibility = Visibility.Collapsed;
            ChartDotGlow.Visibility = Visibility.Collapsed;
            ChartDot.Visibility = Visibility.Collapsed;
        }

        private void TheChart_MouseWheel(object sender,
            System.Windows.Input.MouseWheelEventArgs e)
        {
            if (TheChart.AxisX.Count == 0) return;
            int count = Vm.CurrentValues.Count;
            // At least two samples are needed before the window can scroll.
            if (count < 2) return;
            double last = count - 1;
            var axis = TheChart.AxisX[0];
            double min = double.IsNaN(axis.MinValue) ? 0 : axis.MinValue;
            // The current window width is kept; only its position moves.
            double width = (double.IsNaN(axis.MaxValue) ? last : axis.MaxValue) - min;
            _chartFollowing = false;           // user took over the window

            // Wheel up (Delta greater than 0) moves 12 indices earlier, and wheel down moves 12
            // later.
            double step = e.Delta > 0 ? -12 : 12;
            // newMin is kept in 0..last-width. With last 199, width 120 and min 79, wheel down
            // stays at 79 and wheel up gives 67.
            double newMin = System.Math.Max(0, System.Math.Min(last - width, min + step));
            axis.MinValue = newMin;
            axis.MaxValue = newMin + width;
            // Following resumes once the right edge is within 1 of the last index. With 67+120=187
            // against 198 it stays off.
            _chartFollowing = (newMin + width) >= last - 1;

            TheChart.Update(false, false);
            e.Handled = true;
        }

        private void TheChart_MouseDoubleClick(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (TheChart.AxisX.Count > 0)
            {
                // Double-click snaps the window back to the newest sample.
                _chartFollowing = true;        // re-attach to the live edge
                AdvanceChartWindow();
                TheChart.Update(false, false);
            }
            e.Handled = true;
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Uses the same handle and id as the registration in OnSourceInitialized.
            UnregisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId);
            // Settings are saved before base closing completes.
            Vm.SaveSettings();
            base.OnClosed(e);
        }
    }
}
