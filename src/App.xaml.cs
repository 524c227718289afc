using System.Linq;
using System.Windows;

namespace Talvera.Installer;

public partial class App : Application
{
    // /silent installs from a window that is never shown.
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        if (!e.Args.Contains("/silent")) window.Show();
    }
}
