/*
 * Creates and removes the Talvera Start-menu and desktop shortcuts, and pins or unpins an
 * executable on the taskbar, all through late-bound COM objects built from ProgIDs. Shortcut
 * creation uses WScript.Shell and writes into the folder from StartMenuDir, which removal also
 * uses, so both work on the same location. The taskbar methods use Shell.Application to find a
 * verb by its display name and otherwise fall back to a registered verb. Removal and taskbar calls
 * swallow errors, while shortcut creation lets them reach the caller.
 */
using System;
using System.IO;

namespace Talvera.Installer.Services;

public static class Shell
{
    public static string DesktopPath() => System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
    public static string StartMenuDir() => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "Talvera");

    /// <summary>
    /// The link targets Talvera.exe inside installDir and takes its icon from index 0 of that exe.
    /// No try block is used here, so a missing ProgID or a failed Save throws to the caller.
    /// </summary>
    public static void CreateShortcut(string lnkPath, string appName, string installDir)
    {
        var exe = Path.Combine(installDir, "Talvera.exe");
        // Use WScript.Shell via late binding to avoid COM interop assembly dependency
        var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic sc = shell.CreateShortcut(lnkPath);
        sc.TargetPath = exe;
        sc.WorkingDirectory = installDir;
        sc.IconLocation = exe + ",0";
        sc.Description = "Talvera Browser";
        sc.Save();
    }

    public static void CreateStartMenuShortcuts(string installDir, string appName)
    {
        var startDir = StartMenuDir();
        // The folder must exist before the COM object saves a link into it. The call does nothing
        // if the folder is already there.
        Directory.CreateDirectory(startDir);
        CreateShortcut(Path.Combine(startDir, "Talvera.lnk"), appName, installDir);

        var uninstExe = Path.Combine(installDir, "Talvera Setup.exe");
        // The uninstall link is only made when the setup exe sits in installDir. It starts that
        // exe with the /uninstall argument.
        if (File.Exists(uninstExe))
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic sc = shell.CreateShortcut(Path.Combine(startDir, "Uninstall Talvera.lnk"));
            sc.TargetPath = uninstExe;
            sc.Arguments = "/uninstall";
            sc.WorkingDirectory = installDir;
            sc.Description = "Uninstall Talvera";
            sc.Save();
        }
    }

    /// <summary>
    /// Each deletion has its own try, so a failure on the Start-menu folder still lets the desktop
    /// link be removed.
    /// </summary>
    public static void RemoveShortcuts(string appName)
    {
        try
        {
            var startDir = StartMenuDir();
            // Recursive delete removes the whole Talvera start-menu folder, including the
            // uninstall shortcut and anything else placed there.
            if (Directory.Exists(startDir)) Directory.Delete(startDir, true);
        }
        catch { }
        try
        {
            var desk = Path.Combine(DesktopPath(), "Talvera.lnk");
            if (File.Exists(desk)) File.Delete(desk);
        }
        catch { }
    }

    /// <summary>
    /// Returns true as soon as a verb is invoked. It returns false when no name matches and the
    /// fallback verb throws, or when any COM step fails.
    /// </summary>
    public static bool PinToTaskbar(string exePath)
    {
        try
        {
            var shellAppType = Type.GetTypeFromProgID("Shell.Application")!;
            dynamic shellApp = Activator.CreateInstance(shellAppType)!;
            dynamic folder = shellApp.Namespace(Path.GetDirectoryName(exePath)!);
            dynamic item = folder.ParseName(Path.GetFileName(exePath));
            foreach (dynamic verb in item.Verbs())
            {
                string? name = null;
                // A verb whose Name throws is treated as unnamed and skipped.
                try { name = verb.Name?.ToString(); } catch { }
                if (!string.IsNullOrWhiteSpace(name) && name.Contains("pin to taskbar", StringComparison.OrdinalIgnoreCase))
                {
                    verb.DoIt();
                    return true;
                }
            }
            // Also try the registered "taskbarpin" verb directly
            try { item.InvokeVerb("taskbarpin"); return true; } catch { }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Works like PinToTaskbar but reports nothing, because every failure is ignored.
    /// </summary>
    public static void UnpinFromTaskbar(string exePath)
    {
        try
        {
            var shellAppType = Type.GetTypeFromProgID("Shell.Application")!;
            dynamic shellApp = Activator.CreateInstance(shellAppType)!;
            dynamic folder = shellApp.Namespace(Path.GetDirectoryName(exePath)!);
            dynamic item = folder.ParseName(Path.GetFileName(exePath));
            foreach (dynamic verb in item.Verbs())
            {
                string? name = null;
                try { name = verb.Name?.ToString(); } catch { }
                if (!string.IsNullOrWhiteSpace(name) && name.Contains("unpin from taskbar", StringComparison.OrdinalIgnoreCase))
                {
                    verb.DoIt();
                    return;
                }
            }
            // This fallback runs only when no verb's display name matched.
            try { item.InvokeVerb("taskbarunpin"); }
            catch { }
        }
        catch { }
    }
}
