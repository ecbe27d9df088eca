using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace BRAVINO;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Setpoints are written with ToString("F2") and then searched for '.', so the whole
        // process formats numbers the invariant way, bindings included.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.InvariantCulture.IetfLanguageTag)));
        base.OnStartup(e);
    }
}
