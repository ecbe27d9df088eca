using System.Windows;

namespace BRAVINO;

public partial class App : Application
{
}
