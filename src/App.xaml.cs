using System.Windows;

namespace Talvera.Installer;

public partial class App : Application
{
}
