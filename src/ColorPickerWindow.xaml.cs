using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRAVINO.ViewModels;

namespace BRAVINO;

/// <summary>
/// Asks for a colour as "#AARRGGBB", the settings' own form, with a swatch of what the text holds.
/// </summary>
public partial class ColorPickerWindow : Window
{
    public Color SelectedColor { get; private set; }

    public ColorPickerWindow(Color initial)
    {
        InitializeComponent();
        SelectedColor = initial;
        ColorText.Text = initial.ToString();
    }

    private void ColorText_TextChanged(object sender, TextChangedEventArgs e)
    {
        var c = MainViewModel.ParseColor(ColorText.Text);
        Swatch.Background = c.HasValue ? new SolidColorBrush(c.Value) : Brushes.Transparent;
    }

    // A text that is no colour keeps the dialog open.
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var c = MainViewModel.ParseColor(ColorText.Text);
        if (!c.HasValue) return;
        SelectedColor = c.Value;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
