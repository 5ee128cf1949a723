using System.Windows;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// The program's start: opens MainWindow, as App.xaml's StartupUri names it.
    /// </summary>
    public partial class App : Application
    {
    }
}
