/*
 * Writes empty shortcut files into the folder from Shell.StartMenuDir and the path from
 * Shell.DesktopPath, calls Shell.RemoveShortcuts with the same name, then checks that both are
 * gone.
 */
using System.IO;
using Talvera.Installer.Services;
using Xunit;

namespace Talvera.Installer.Tests;

public class ShellTests
{
    [Fact]
    public void RemoveShortcuts_DeletesStartMenuFolderAndDesktopShortcut()
    {
        var startDir = Shell.StartMenuDir();
        Directory.CreateDirectory(startDir);
        var startLink = Path.Combine(startDir, "Talvera.lnk");
        File.WriteAllText(startLink, "");
        var desktopLink = Path.Combine(Shell.DesktopPath(), "Talvera.lnk");
        File.WriteAllText(desktopLink, "");

        Shell.RemoveShortcuts("Talvera");

        // The assertion requires the whole folder to be removed, not only the link inside it.
        Assert.False(Directory.Exists(startDir));
        Assert.False(File.Exists(desktopLink));
    }
}
