/*
 * Runs a per-user installer and uninstaller window for the browser app, switched by command-line
 * flags: /uninstall shows the uninstall panel, /silent hides the window and installs at once, and
 * /version: overrides the registered version. Install finds the app files in a loose app folder, a
 * bundled app.zip or a download, with the result cached in one static field. It then closes
 * running copies, copies the files, adds shortcuts and the WebView2 runtime, writes the HKCU
 * uninstall key and deletes any temp extraction. CopyFiles records every installed relative path
 * in uninstall.log, and uninstall deletes only those paths plus folders left empty. Slow work runs
 * inside Task.Run, and the UI thread only switches panels before and after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Talvera.Installer.Services;

namespace Talvera.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// AppName doubles as the process name KillBrowser looks for, the uninstall registry subkey,
    /// the shortcut name and the roaming data folder name, so changing it stops ExistingInstallDir
    /// from finding earlier installs.
    /// </summary>
    const string AppName = "Talvera";
    /// <summary>
    /// The header in OnLoaded always shows this constant; DisplayVersion uses it only as its last
    /// fallback.
    /// </summary>
    const string Version = "1.0.0";

    private bool _uninstallMode;
    private bool _silent;
    private string _installDir = "";
    /// <summary>
    /// Static, so every SourceAppDir call in the process reuses one resolved source folder instead
    /// of extracting or downloading again; RemoveExtractedAppDir reads it to find the temp folder
    /// to delete.
    /// </summary>
    private static string? _appDirCache;

    // Cloud host the installer downloads the freshly built app payload from.
    private const string AppPayloadUrl = "https://updates.example/app.zip";

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Element 0 is the executable path, and Contains does exact, case-sensitive matching, so
        // "/Uninstall" would not switch modes.
        var args = Environment.GetCommandLineArgs();
        _uninstallMode = args.Contains("/uninstall");
        _silent = args.Contains("/silent");
        var vArg = args.FirstOrDefault(a => a.StartsWith("/version:", StringComparison.OrdinalIgnoreCase));
        // The prefix match ignores case; for example "/Version:2.1.0 " yields "2.1.0" for the
        // registry DisplayVersion.
        if (vArg != null) _versionArg = vArg.Substring("/version:".Length).Trim();
        // Silent mode starts installing from the constructor, before the window loads; OnLoaded
        // returns early for it, so the panels are never set up.
        if (_silent) { Visibility = System.Windows.Visibility.Hidden; ShowInTaskbar = false; SilentInstall(); }
    }

    private string _versionArg = "";

    /// <summary>
    /// Priority is the /version: argument, then the FileVersion of the app executable in the source
    /// folder, then the Version constant; any exception while probing gives the constant.
    /// </summary>
    private string DisplayVersion()
    {
        if (!string.IsNullOrEmpty(_versionArg)) return _versionArg;
        try
        {
            // Called from RegisterUninstallEntry after CopyFiles and before RemoveExtractedAppDir,
            // so this normally returns the cached folder without extracting or downloading again.
            var dir = SourceAppDir();
            if (dir != null)
            {
                var exe = Path.Combine(dir, "Talvera.exe");
                if (File.Exists(exe))
                {
                    var fv = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                    if (!string.IsNullOrWhiteSpace(fv)) return fv;
                }
            }
        }
        catch { }
        return Version;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_silent) return;
        // The window handle exists only once the window is shown, which is why this runs in Loaded
        // rather than the constructor.
        Native.SetRoundedCorners(new WindowInteropHelper(this).Handle);

        // Reinstall / update onto an existing copy if there is one, else a fresh install.
        var existing = ExistingInstallDir();
        // Uninstall_Click also acts on this _installDir, so in uninstall mode the folder comes
        // from the registry key or, failing that, the default path.
        _installDir = existing ?? DefaultInstallDir();
        PathBox.Text = _installDir;

        if (_uninstallMode)
        {
            Title = "Talvera Uninstall";
            ModeSubText.Text = "Uninstall";
            InstallPanel.Visibility = System.Windows.Visibility.Collapsed;
            UninstallPanel.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            ModeSubText.Text = "Version " + Version;
        }
    }

    // ---- install -----------------------------------------------------------

    private static string DefaultInstallDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", AppName);

    /// <summary>Directory of an existing Talvera install (from the uninstall registry key), if any.</summary>
    private static string? ExistingInstallDir()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName);
            // A folder is returned only if it still exists and holds the app executable; a stale
            // key or any registry error yields null.
            var loc = key?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc) &&
                File.Exists(Path.Combine(loc, "Talvera.exe")))
                return Path.GetFullPath(loc);
        }
        catch { }
        return null;
    }

    /// <summary>The folder holding the Talvera application files: beside the installer, bundled as app.zip, or downloaded.</summary>
    private static string? SourceAppDir()
    {
        // The cache is reused only while the folder and its executable still exist, so a temp
        // folder removed by RemoveExtractedAppDir is resolved afresh on the next call.
        if (_appDirCache != null && Directory.Exists(_appDirCache) &&
            File.Exists(Path.Combine(_appDirCache, "Talvera.exe")))
            return _appDirCache;

        // The first non-null source wins: a loose app folder, then app.zip beside the setup, then
        // the download; if all three fail this returns null, which CopyFiles turns into an
        // exception.
        _appDirCache = FindLooseAppDir() ?? ExtractLocalZip() ?? DownloadAppPayload();
        return _appDirCache;
    }

    /// <summary>Find an un-bundled app folder: app\ beside the setup EXE, or in a Setup\ folder one, two or four levels above.</summary>
    private static string? FindLooseAppDir()
    {
        // If ProcessPath is null, the empty fallback makes GetDirectoryName return null or empty,
        // which ends the search.
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
        if (string.IsNullOrEmpty(exeDir)) return null;
        // Searched in order: app beside the exe, then Setup\app one, two and four folders up;
        // GetFullPath collapses the ".." parts in the returned path.
        var candidates = new[]
        {
            Path.Combine(exeDir, "app"),
            Path.Combine(exeDir, "..", "Setup", "app"),
            Path.Combine(exeDir, "..", "..", "Setup", "app"),
            Path.Combine(exeDir, "..", "..", "..", "..", "Setup", "app"),
        };
        foreach (var c in candidates)
        {
            // A folder counts only if it holds the app executable, so an empty app folder is
            // skipped.
            if (Directory.Exists(c) && File.Exists(Path.Combine(c, "Talvera.exe")))
                return Path.GetFullPath(c);
        }
        return null;
    }

    /// <summary>For a setup EXE shipped with app.zip beside it: extract it to a temp folder.</summary>
    private static string? ExtractLocalZip()
    {
        // Any failure, including a corrupt archive or an entry rejected by ExtractZip, returns
        // null so SourceAppDir moves on to the download.
        try
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
            if (string.IsNullOrEmpty(exeDir)) return null;
            var zipFile = Path.Combine(exeDir, "app.zip");
            if (!File.Exists(zipFile)) return null;

            // A GUID in "N" format (32 hex digits, no dashes) gives each run its own folder; the
            // shared prefix is what RemoveExtractedAppDir matches on.
            var tmp = Path.Combine(Path.GetTempPath(), "TalveraApp_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            using var stream = File.OpenRead(zipFile);
            ExtractZip(stream, tmp);
            return tmp;
        }
        catch { return null; }
    }

    /// <summary>Download the current app payload from the download host and extract it to a temp folder.</summary>
    private static string? DownloadAppPayload()
    {
        try
        {
            // The zip goes to a sibling file named after the folder plus ".zip", outside the
            // extraction target, and is deleted once extracted.
            var tmp = Path.Combine(Path.GetTempPath(), "TalveraApp_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var zipFile = tmp + ".zip";

            // GetResult blocks a Task.Run worker thread, not the UI thread; ResponseHeadersRead
            // streams the body to disk instead of buffering all of it in memory.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            using (var resp = http.GetAsync(AppPayloadUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                // A non-success status throws, and the catch below turns that into null.
                resp.EnsureSuccessStatusCode();
                using var fs = File.Create(zipFile);
                resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult().CopyTo(fs);
            }

            using (var zipStream = File.OpenRead(zipFile))
                ExtractZip(zipStream, tmp);
            File.Delete(zipFile);
            return tmp;
        }
        catch { return null; }
    }

    private static void ExtractZip(Stream stream, string dest)
    {
        using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
        var root = Path.GetFullPath(dest);
        // The trailing separator stops the prefix test from matching a sibling: with root
        // C:\Temp\abc\, a target C:\Temp\abc2\x fails StartsWith.
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        foreach (var e in archive.Entries)
        {
            // GetFullPath resolves ".." in entry names; an entry "../x.dll" lands outside root,
            // fails the check and aborts the whole extraction with IOException.
            var target = Path.GetFullPath(Path.Combine(root, e.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Archive entry is outside the destination folder: " + e.FullName);
            // Directory entries end in "/" and have an empty Name; they only create the folder.
            if (e.FullName.EndsWith("/") || string.IsNullOrEmpty(e.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            // Parent folders are created here because an archive need not list directory entries
            // before the files inside them.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var es = e.Open();
            // File.Create truncates any file already at the target.
            using var fs = File.Create(target);
            es.CopyTo(fs);
        }
    }

    /// <summary>
    /// Checkbox values are read on the UI thread before Task.Run, because WPF controls cannot be
    /// accessed from the worker.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var chosen = PathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(chosen)) { Status("Please choose an install location."); return; }
        // GetFullPath turns a relative path into an absolute one based on the process's current
        // directory.
        _installDir = Path.GetFullPath(chosen);

        var addToStartMenu = StartMenuCheck.IsChecked == true;
        var makeDesktopShortcut = DesktopCheck.IsChecked == true;
        var pinToTaskbar = TaskbarCheck.IsChecked == true;
        // Written inside the lambda and read after the await, which resumes on the UI thread, so
        // the done text sees the worker's result.
        var pinned = false;

        // Inputs are disabled so the path cannot change and no second install can start while the
        // worker runs; the catch re-enables the same set.
        InstallBtn.IsEnabled = false;
        CancelInstallBtn.IsEnabled = false;
        DefaultPathBtn.IsEnabled = false;
        PathBox.IsEnabled = false;
        StartMenuCheck.IsEnabled = false;
        DesktopCheck.IsEnabled = false;
        TaskbarCheck.IsEnabled = false;
        InstallPanel.Visibility = System.Windows.Visibility.Collapsed;
        ProgressPanel.Visibility = System.Windows.Visibility.Visible;
        ProgressBar.IsIndeterminate = true;

        try
        {
            // Running copies are closed before CopyFiles overwrites their files. The key is
            // written after copying so EstimatedSize measures the copied files. The temp source is
            // removed last because DisplayVersion still reads the executable from it.
            await Task.Run(() =>
            {
                KillBrowser();              // free the files first (reinstall / update)
                CopyFiles();
                // EnsureWebView2Runtime catches its own failures, so a failed runtime setup does
                // not fail the install.
                EnsureWebView2Runtime();
                if (addToStartMenu)
                    Shell.CreateStartMenuShortcuts(_installDir, AppName);
                if (makeDesktopShortcut)
                    Shell.CreateShortcut(Path.Combine(Shell.DesktopPath(), AppName + ".lnk"), AppName, _installDir);
                if (pinToTaskbar)
                    pinned = Shell.PinToTaskbar(Path.Combine(_installDir, "Talvera.exe"));
                RegisterUninstallEntry();
                RemoveExtractedAppDir();
            });

            ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            DonePanel.Visibility = System.Windows.Visibility.Visible;
            DoneTitle.Text = "Talvera has been installed!";
            DoneDetail.Text = "Added to your Start menu and desktop." +
                (pinToTaskbar ? (pinned
                    ? " Pinned to the taskbar."
                    : " To pin to the taskbar, right-click Talvera in the Start menu and choose \"Pin to taskbar\".") : "") +
                $"\nLocation: {_installDir}";
            DoneLaunchBtn.Content = "Launch Talvera";
            // The done button starts the installed app only when this is set; uninstall clears it
            // so the same button just closes the window.
            _launchAfterDone = true;
        }
        catch (Exception ex)
        {
            ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            InstallPanel.Visibility = System.Windows.Visibility.Visible;
            InstallBtn.IsEnabled = true;
            CancelInstallBtn.IsEnabled = true;
            DefaultPathBtn.IsEnabled = true;
            PathBox.IsEnabled = true;
            StartMenuCheck.IsEnabled = true;
            DesktopCheck.IsEnabled = true;
            TaskbarCheck.IsEnabled = true;
            Status("Installation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the same steps as Install_Click minus the desktop shortcut and taskbar pin, into the
    /// existing or default folder; the exit code is 0 on success and 1 if any step threw.
    /// </summary>
    private async void SilentInstall()
    {
        var existing = ExistingInstallDir();
        _installDir = existing ?? DefaultInstallDir();
        var exitCode = 0;
        try
        {
            await Task.Run(() =>
            {
                KillBrowser();
                CopyFiles();
                EnsureWebView2Runtime();
                Shell.CreateStartMenuShortcuts(_installDir, AppName);
                RegisterUninstallEntry();
                RemoveExtractedAppDir();
            });
            // The installed app is started only on success, and launch errors do not change the
            // exit code.
            try { Process.Start(new ProcessStartInfo(Path.Combine(_installDir, "Talvera.exe")) { UseShellExecute = true }); } catch { }
        }
        catch { exitCode = 1; }
        // Shutdown runs on the UI thread because the await resumed there, and it ends the process
        // with exitCode.
        System.Windows.Application.Current.Shutdown(exitCode);
    }

    /// <summary>Download Microsoft's Evergreen WebView2 bootstrapper and run it silently,
    /// elevated if possible.</summary>
    private static void EnsureWebView2Runtime()
    {
        // Every failure, including a failed download, is swallowed, so the install continues
        // whether or not the runtime was set up.
        try
        {
            var bootstrapper = Path.Combine(Path.GetTempPath(), "TalveraWebView2Setup.exe");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                using var resp = http.GetAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703", HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                resp.EnsureSuccessStatusCode();
                using var fs = File.Create(bootstrapper);
                resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult().CopyTo(fs);
            }
            // Mostly for machine-wide installs (needs admin); fall back to a plain silent run otherwise.
            try
            {
                // Verb "runas" requests elevation; declining the prompt makes Process.Start throw,
                // which drops to the non-elevated retry below.
                using var p = Process.Start(new ProcessStartInfo(bootstrapper, "/silent /install") { UseShellExecute = true, Verb = "runas" });
                // Waiting keeps the worker blocked until the bootstrapper finishes, so the file
                // can be deleted afterwards.
                p?.WaitForExit();
            }
            catch
            {
                using var p = Process.Start(new ProcessStartInfo(bootstrapper, "/silent /install") { UseShellExecute = true });
                p?.WaitForExit();
            }
            try { File.Delete(bootstrapper); } catch { }
        }
        catch { }
    }

    private void CopyFiles()
    {
        var srcDir = SourceAppDir()
            ?? throw new InvalidOperationException("Could not find the Talvera application files next to this installer.");
        Directory.CreateDirectory(_installDir);
        // Trailing backslashes are trimmed and case is ignored, so C:\X\ and c:\x count as the
        // same folder and copying a folder onto itself is skipped.
        if (!Path.GetFullPath(srcDir).TrimEnd('\\').Equals(Path.GetFullPath(_installDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            foreach (var file in Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the subfolder layout: src\sub\a.dll lands at
                // installDir\sub\a.dll.
                var rel = Path.GetRelativePath(srcDir, file);
                var dest = Path.Combine(_installDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                CopyWithRetry(file, dest);
            }
        }
        // Copy the setup EXE itself into the install folder (for offline reinstall/update and uninstall).
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exePath))
        {
            var dest = Path.Combine(_installDir, "Talvera Setup.exe");
            // If the setup is already running from the install folder, the copy onto itself is
            // skipped.
            if (!Path.GetFullPath(dest).Equals(Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase))
            {
                try { File.Copy(exePath, dest, overwrite: true); } catch { }
            }
        }
        // List what this install put here, so that uninstall removes only those files.
        var log = Path.Combine(_installDir, "uninstall.log");
        // The log is a union: lines from an earlier install stay first and case-insensitive
        // Distinct drops repeats, so an old log [a.dll, uninstall.log] plus new [a.dll, b.dll]
        // becomes a.dll, uninstall.log, b.dll, then the setup copy's name.
        var installed = Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(srcDir, f));
        File.WriteAllLines(log, (File.Exists(log) ? File.ReadAllLines(log) : []).Concat(installed)
            .Append("Talvera Setup.exe").Append("uninstall.log").Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Remove the temp folder that app.zip or the download was extracted to.</summary>
    private static void RemoveExtractedAppDir()
    {
        // Only a folder under the temp path with the extraction prefix is deleted, so a loose app
        // folder found beside the setup stays.
        if (_appDirCache != null && _appDirCache.StartsWith(Path.Combine(Path.GetTempPath(), "TalveraApp_")))
            TryDeleteDirectory(_appDirCache);
    }

    private void RegisterUninstallEntry()
    {
        // CreateSubKey opens the key if it already exists, so a reinstall overwrites the values in
        // place.
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName);
        key.SetValue("DisplayName", "Talvera Browser");
        key.SetValue("DisplayVersion", DisplayVersion());
        key.SetValue("DisplayIcon", Path.Combine(_installDir, "Talvera.exe"));
        key.SetValue("InstallLocation", _installDir);
        key.SetValue("Publisher", AppName);
        key.SetValue("UninstallString", $"\"{Path.Combine(_installDir, "Talvera Setup.exe")}\" /uninstall");
        // EstimatedSize is in kilobytes: a folder of 52,428,800 bytes is stored as 51200.
        key.SetValue("EstimatedSize", (int)(DirectorySize(_installDir) / 1024));
        // NoModify and NoRepair set to DWORD 1 hide the modify and repair options in the Windows
        // installed-apps list.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private static long DirectorySize(string dir)
    {
        // Any I/O error while summing gives 0, so registration still completes.
        try { return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
        catch { return 0; }
    }

    // ---- uninstall ---------------------------------------------------------

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        UninstallBtn.IsEnabled = false;
        UninstallPanel.Visibility = System.Windows.Visibility.Collapsed;
        ProgressPanel.Visibility = System.Windows.Visibility.Visible;
        ProgressBar.IsIndeterminate = true;
        // Read on the UI thread before the worker starts, like the install checkboxes.
        bool deleteData = DeleteDataCheck.IsChecked == true;

        try
        {
            await Task.Run(() =>
            {
                // Running instances are closed first so their files can be deleted.
                KillBrowser();

                Shell.RemoveShortcuts(AppName);
                // Uses the _installDir set in OnLoaded from the registry key or the default path.
                Shell.UnpinFromTaskbar(Path.Combine(_installDir, "Talvera.exe"));

                // Remove the uninstall entry, then the installed files.
                RemoveUninstallEntry();
                RemoveInstalledFiles(_installDir);

                if (deleteData)
                {
                    // Roaming data is removed only when the box is ticked; TryDeleteDirectory
                    // gives up silently after its retries.
                    TryDeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName));
                }
            });

            ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            DonePanel.Visibility = System.Windows.Visibility.Visible;
            DoneTitle.Text = "Talvera has been uninstalled.";
            DoneDetail.Text = "All shortcuts and files have been removed from this computer.";
            DoneLaunchBtn.Content = "Close";
            _launchAfterDone = false;
        }
        catch (Exception ex)
        {
            ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            UninstallPanel.Visibility = System.Windows.Visibility.Visible;
            UninstallBtn.IsEnabled = true;
            Status("Uninstall failed: " + ex.Message);
        }
    }

    private static void RemoveUninstallEntry()
    {
        // With throwOnMissingSubKey false and the catch, a missing or undeletable key is a no-op.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName, throwOnMissingSubKey: false); }
        catch { }
    }

    /// <summary>Delete the files listed in uninstall.log and the folders left empty; other files stay.</summary>
    private static void RemoveInstalledFiles(string dir)
    {
        if (!Directory.Exists(dir)) return;
        var log = Path.Combine(dir, "uninstall.log");
        // Log lines are relative and are combined with dir; without a log the list is empty and
        // only empty folders get removed.
        var files = (File.Exists(log) ? File.ReadAllLines(log) : []).Select(f => Path.Combine(dir, f)).ToList();
        // A running setup copy can't be deleted, but it can be moved out of the folder.
        var self = Environment.ProcessPath ?? "";
        // The match ignores case, and the moved copy gets a GUID name so repeated uninstalls do
        // not collide in the temp folder.
        if (files.Contains(self, StringComparer.OrdinalIgnoreCase))
            File.Move(self, Path.Combine(Path.GetTempPath(), "TalveraUninstall_" + Guid.NewGuid().ToString("N") + ".exe"));
        // Failures on attempts 0 to 4 wait 500 ms and restart the whole pass; at i = 5 the filter
        // is false, so the sixth failure reaches Uninstall_Click, which shows it.
        for (int i = 0; ; i++)
        {
            try
            {
                foreach (var f in files) if (File.Exists(f)) File.Delete(f);
                // Longest paths first puts children before parents, so a child emptied here lets
                // its parent go in the same pass; folders holding anything not in the log stay.
                foreach (var d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
                // The install folder itself is deleted only when nothing is left in it.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                return;
            }
            catch when (i < 5) { Thread.Sleep(500); }
        }
    }

    private static void TryDeleteDirectory(string dir)
    {
        // Files may still be in use for a moment - retry a few times.
        for (int i = 0; i < 6; i++)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); break; }
            catch { Thread.Sleep(500); }
        }
    }

    // ---- helpers -----------------------------------------------------------

    private static void KillBrowser()
    {
        // Ask it to close first, then force-kill, and wait until it's really gone
        // (file deletes fail with "in use" until the process has exited).
        try
        {
            foreach (var p in Process.GetProcessesByName(AppName)) { try { p.CloseMainWindow(); } catch { } }
            Thread.Sleep(500);
            // The process list is fetched again at each step, so processes that already closed are
            // skipped; Kill errors, such as access denied, are ignored.
            foreach (var p in Process.GetProcessesByName(AppName)) { try { if (!p.HasExited) p.Kill(); } catch { } }
            foreach (var p in Process.GetProcessesByName(AppName))
            {
                // Each remaining process gets up to 5 seconds to exit.
                try { p.WaitForExit(5000); } catch { }
            }
        }
        catch { }
    }

    /// <summary>File.Copy with retries (handles ERROR_SHARING_VIOLATION while a file is briefly open).</summary>
    private static void CopyWithRetry(string src, string dest, int tries = 10)
    {
        // With tries = 10, IOExceptions on attempts 0 to 8 wait 400 ms and retry, and on attempt 9
        // the exception propagates; other exception types propagate at once.
        for (int i = 0; i < tries; i++)
        {
            try { File.Copy(src, dest, overwrite: true); return; }
            catch (IOException) when (i < tries - 1) { Thread.Sleep(400); }
        }
        File.Copy(src, dest, overwrite: true);
    }

    private void Status(string message)
    {
        // Reuses the progress panel as a message area, stopping the indeterminate animation so the
        // text reads as a final result.
        ProgressPanel.Visibility = System.Windows.Visibility.Visible;
        ProgressBar.IsIndeterminate = false;
        ProgressText.Text = message;
    }

    private void DefaultPath_Click(object sender, RoutedEventArgs e) => PathBox.Text = DefaultInstallDir();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (_launchAfterDone)
        {
            // Launch errors are ignored so the window still closes.
            try { Process.Start(new ProcessStartInfo(Path.Combine(_installDir, "Talvera.exe")) { UseShellExecute = true }); } catch { }
        }
        Close();
    }

    private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // ClickCount 1 excludes double-clicks; DragMove throws if the left button is already up,
        // hence the catch.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ClickCount == 1)
        { try { DragMove(); } catch { } }
    }
    /// <summary>
    /// Set only after a successful install, and read by Launch_Click.
    /// </summary>
    private bool _launchAfterDone;
}
