// Stand-in for MahApps.Metro, which the package registry here does not serve: only the window
// class that the program's windows derive from, with no Metro styling.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A plain WPF window under the name that the program's XAML and code-behind use.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
