/*
 * Code-behind for a modal settings dialog that edits a MainViewModel taken from DataContext.
 * Buttons change colours through a nested colour-picker dialog, set the window mode, and save or
 * cancel by setting DialogResult. The voltage and current preset boxes take over typing through
 * InsertChar so that only digits and one dot fit the allowed integer and decimal widths. Leaving a
 * box clamps and reformats its value.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace BRAVINO;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Every handler goes through this cast, so DataContext must hold a MainViewModel while the
    /// window is open. After OnClosed clears it, Vm returns null.
    /// </summary>
    private BRAVINO.ViewModels.MainViewModel Vm => (BRAVINO.ViewModels.MainViewModel)DataContext;
    
    public SettingsWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Clearing DataContext after the window closes detaches its bindings from the view model.
        DataContext = null;
        base.OnClosed(e);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Settings are saved before DialogResult is set, because setting DialogResult closes the
        // dialog.
        Vm.SaveSettings();
        DialogResult = true;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
    }
    private void ChangeVoltageColor_Click(object sender, RoutedEventArgs e)
    {
        var c = Pick(Vm.VoltageColor);
        if (c.HasValue) Vm.VoltageColor = c.Value;
    }

    private void ChangeCurrentColor_Click(object sender, RoutedEventArgs e)
    {
        var c = Pick(Vm.CurrentColor);
        if (c.HasValue) Vm.CurrentColor = c.Value;
    }

    private void ChangePowerColor_Click(object sender, RoutedEventArgs e)
    {
        var c = Pick(Vm.PowerColor);
        if (c.HasValue) Vm.PowerColor = c.Value;
    }

    private Color? Pick(Color init)
    {
        var dlg = new ColorPickerWindow(init) { Owner = this };
        // Returns null unless the picker is confirmed, so the callers leave the colour unchanged
        // on cancel.
        return dlg.ShowDialog() == true ? dlg.SelectedColor : null;
    }

    private void WindowMode_Narrow_Click(object sender, RoutedEventArgs e)
    {
        Vm.WindowMode = "Narrow";
    }

    private void WindowMode_Normal_Click(object sender, RoutedEventArgs e)
    {
        Vm.WindowMode = "Normal";
    }

    // ── TextBox multiparamètre ──────────────────────────────────────

    private void PresetV_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the input handled blocks the default insertion, so InsertChar is the only path
        // that changes the text.
        e.Handled = true;
        // A maximum of 9.999 or less allows one integer digit, and any larger maximum allows two.
        // For example, a MaxVoltage of 30 gives 2.
        int intDigits = Vm.MaxVoltage <= 9.999 ? 1 : 2;
        InsertChar((TextBox)sender, e.Text, Vm.VoltageFormat, intDigits);
    }

    private void PresetA_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = true;
        int intDigits = Vm.MaxCurrent <= 9.999 ? 1 : 2;
        InsertChar((TextBox)sender, e.Text, Vm.CurrentFormat, intDigits);
    }

    private void PresetV_LostFocus(object sender, RoutedEventArgs e)
    {
        var tb = (TextBox)sender;
        // Commas become dots, so either separator parses under the invariant culture. If the text
        // does not parse, it is left as typed and nothing is pushed to the source.
        if (!double.TryParse(tb.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v)) return;
        // The value is clamped to the range from 0 to MaxVoltage and rounded to two decimals. For
        // example, 45.678 with a maximum of 30 becomes "30.00".
        v = Math.Round(Math.Max(0, Math.Min(Vm.MaxVoltage, v)), 2);
        tb.Text = v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void PresetA_LostFocus(object sender, RoutedEventArgs e)
    {
        var tb = (TextBox)sender;
        if (!double.TryParse(tb.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double a)) return;
        // This is the same clamp as for voltage, but against MaxCurrent and with three decimals.
        a = Math.Round(Math.Max(0, Math.Min(Vm.MaxCurrent, a)), 3);
        tb.Text = a.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void PresetV_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private void PresetA_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private static void InsertChar(TextBox tb, string ch, string format, int intDigits)
    {
        // Only single-character input is accepted, so multi-character compositions are dropped.
        if (ch.Length != 1) return;
        char c = ch[0];
        if (c == ',') c = '.';
        if (!char.IsDigit(c) && c != '.') return;

        // Any format other than "F2" allows three decimals.
        int decDigits = format == "F2" ? 2 : 3;
        int insertPos = tb.SelectionStart;
        int selLen = tb.SelectionLength;

        string before = tb.Text[..insertPos];
        string after = tb.Text[(insertPos + selLen)..];
        // The text is taken as it would be once the selection is removed, so digit limits are
        // checked on what remains.
        string fused = before + after;

        int dotPos = fused.IndexOf('.');

        if (c == '.')
        {
            // A second dot is rejected.
            if (dotPos >= 0) return;
            tb.Text = before + "." + after;
            tb.CaretIndex = insertPos + 1;
            return;
        }

        // Entier pur
        if (dotPos < 0)
        {
            int count = fused.Count(char.IsDigit);

            // Partie entière pas encore pleine : insertion simple
            if (count < intDigits)
            {
                tb.Text = before + c + after;
                tb.CaretIndex = insertPos + 1;
                return;
            }
            
            // Partie entière pleine et curseur en fin de partie entière : passage en décimal
            if (count == intDigits && before.Count(char.IsDigit) == intDigits)
            {
                tb.Text = before + "." + c + after;
                tb.CaretIndex = before.Length + 2;
                return;
            }

            // Sinon : bloqué
            return;
        }

        // Avec point décimal
        if (insertPos > dotPos)
        {
            int decUsed = fused[(dotPos + 1)..].Count(char.IsDigit);
            // For example, "1.23" with two decimals allowed rejects any further decimal digit.
            if (decUsed >= decDigits) return;
            tb.Text = before + c + after;
            tb.CaretIndex = insertPos + 1;
            return;
        }

        int intUsed = fused[..dotPos].Count(char.IsDigit);
        if (intUsed >= intDigits) return;
        tb.Text = before + c + after;
        tb.CaretIndex = insertPos + 1;
    }

    /// <summary>Ouvre le lien dans le navigateur par défaut.</summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;   // Handled = true = on bloque la propagation vers le parent
    }
}
