/*
 * Installs the application from a zip archive embedded as the "SquidPayload" manifest resource,
 * either headlessly from command-line switches or through a WPF setup window. In silent mode Main
 * calls CloseRunning, InstallPayload, FinishShell and StartApp in that order. Processes holding
 * files in the install folder are stopped before anything is copied, and shortcuts and the
 * uninstall entry are written only after every file has been copied. Log appends to the first
 * writable of three folders and records that file in activeLogPath, which CurrentLogPath reports.
 * Any exception in silent mode is logged and sets exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

internal static class Installer
{
    /// <summary>
    /// Written to DisplayVersion in the uninstall registry entry.
    /// </summary>
    public const string AppVersion = "0.2.0";
    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so the uninstall entry is per-user and needs no elevation.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Squid";
    /// <summary>
    /// Null until Log first succeeds, then the file of the most recent successful write.
    /// </summary>
    static string activeLogPath;

    /// <summary>
    /// This default path contains "\programs\squid\", which CloseRunning's pattern match also
    /// catches.
    /// </summary>
    public static string DefaultDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Squid");
    }

    /// <summary>Human-readable location of the setup/install diagnostics log.</summary>
    public static string CurrentLogPath()
    {
        // Before any line has been logged, this returns the first path Log tries, even if a later
        // write lands in another folder.
        if (!string.IsNullOrEmpty(activeLogPath)) return activeLogPath;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Squid", "squid-setup.log");
    }

    public static void Log(string message)
    {
        try
        {
            // Only the time of day is stamped, with no date, and each line ends with CRLF.
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + "\r\n";
            // Fallback order is the per-user Squid folder, then the running executable's folder,
            // then the temp folder.
            string[] candidates = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Squid"),
                AppDomain.CurrentDomain.BaseDirectory,
                Path.GetTempPath()
            };
            // The first folder where both creating and appending succeed wins, and each call
            // starts again from the first candidate, so lines can be split across files over a
            // run.
            foreach (string dir in candidates)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    string lp = Path.Combine(dir, "squid-setup.log");
                    File.AppendAllText(lp, line);
                    activeLogPath = lp;
                    return;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>Stop processes using the install folder (running app, WebView2, runtime host).</summary>
    public static void CloseRunning(string target)
    {
        string full = "";
        // If the path cannot be resolved, or is a drive or share root that every process on it
        // would match, full stays empty and only the name and pattern checks below are used.
        try { full = Path.GetFullPath(target).TrimEnd('\\').ToLowerInvariant(); if (full == Path.GetPathRoot(full)) full = ""; } catch { }
        // Lowercased so it can be compared with the lowercased command lines below; WebView2 child
        // processes that use this data folder carry it in their command line.
        string wv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Squid", "webview").ToLowerInvariant();

        // Always stop known host names first.
        foreach (string name in new string[] { "Squid", "SquidHost" })
        {
            // Names are given without ".exe", as GetProcessesByName expects.
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    // Skips the installer itself in case it runs under one of these names.
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    p.Kill();
                    // Each kill waits up to 3 seconds for exit, and any failure, such as access
                    // denied or a process that already exited, is ignored.
                    p.WaitForExit(3000);
                }
                catch { }
            }
        }

        // Stop anything launched from our folder or using our WebView2 user data.
        try
        {
            int self = Process.GetCurrentProcess().Id;
            // WMI is queried because it returns other processes' executable path and command line;
            // either can come back null, which is mapped to an empty string below.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
            {
                using (ManagementObjectCollection col = searcher.Get())
                {
                    foreach (ManagementObject mo in col)
                    {
                        try
                        {
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            if (pid == self) continue;
                            string exe = (mo["ExecutablePath"] as string ?? "").ToLowerInvariant();
                            string cmd = (mo["CommandLine"] as string ?? "").ToLowerInvariant();
                            // An empty full path would match every process, so target matching
                            // only applies when the path was resolved. The trailing separator keeps
                            // sibling folders that start with the same name from matching.
                            bool matchTarget = !string.IsNullOrEmpty(full) &&
                                (exe.StartsWith(full + "\\") || cmd.Contains(full + "\\"));
                            // Catches the default install layout, anything referencing the
                            // WebView2 data folder, and a node.exe whose command line names
                            // serve.mjs and contains "squid".
                            bool matchShip =
                                exe.Contains("\\programs\\squid\\") ||
                                cmd.Contains(wv) ||
                                (exe.EndsWith("\\node.exe") && cmd.Contains("serve.mjs") && cmd.Contains("squid"));
                            if (matchTarget || matchShip)
                            {
                                // GetProcessById throws if the process has already exited, and the
                                // surrounding catch skips it.
                                using (Process kp = Process.GetProcessById(pid))
                                {
                                    kp.Kill();
                                    kp.WaitForExit(3000);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A WMI failure is only logged; the name-based kills above have already run.
            Log("CloseRunning WMI note: " + ex.Message);
        }

        // Remove the watcher single-instance marker so it can restart cleanly.
        try
        {
            string pidMarker = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Squid", "rename-watcher.pid");
            if (File.Exists(pidMarker)) File.Delete(pidMarker);
        }
        catch { }

        // A fixed 350 ms pause before returning to the caller, which next writes into the target
        // folder.
        Thread.Sleep(350);
    }

    /// <summary>
    /// Recursively clears the ReadOnly attribute so overwriting copies can replace existing files;
    /// per-file errors are ignored.
    /// </summary>
    static void ClearReadOnly(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                FileAttributes attr = File.GetAttributes(f);
                if ((attr & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(f, attr & ~FileAttributes.ReadOnly);
            }
            catch { }
        }
    }

    static void EnsureWritableDirectory(string target)
    {
        // A plain file at the target path would block creating the folder, so it is made writable
        // and deleted first.
        if (File.Exists(target))
        {
            File.SetAttributes(target, FileAttributes.Normal);
            File.Delete(target);
        }

        Exception last = null;
        // Up to 18 attempts with 400 ms pauses, so roughly 7 seconds of waiting before giving up
        // with an IOException carrying the last error message.
        for (int attempt = 0; attempt < 18; attempt++)
        {
            try
            {
                Directory.CreateDirectory(target);
                // Probe write access (fails if the process exe is locked / folder is protected).
                string probe = Path.Combine(target, ".squid_write_probe_" + Process.GetCurrentProcess().Id);
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                Log("EnsureWritableDirectory attempt " + attempt + " target=" + target + " hr=0x" + ex.HResult.ToString("X8") + " " + ex.Message);
                Thread.Sleep(400);
            }
        }

        throw new IOException("Could not access install directory \"" + target + "\": " + (last != null ? last.Message : "Access denied"));
    }

    /// <summary>
    /// Each of up to 12 rounds tries a direct overwrite, then after 350 ms copies to a ".sqtmp"
    /// sibling and swaps it in with File.Replace, or with File.Move if the destination is gone. The
    /// first success returns.
    /// </summary>
    static void CopyWithRetry(string srcFile, string destFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destFile));
        if (File.Exists(destFile))
        {
            try
            {
                // Clears ReadOnly on an existing destination because File.Copy with overwrite
                // fails on a read-only target.
                FileAttributes attr = File.GetAttributes(destFile);
                if ((attr & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(destFile, attr & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        Exception last = null;
        for (int attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                File.Copy(srcFile, destFile, true);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                Log("copy attempt " + attempt + " dest=" + destFile + " " + ex.GetType().Name + " hr=0x" + ex.HResult.ToString("X8"));
                Thread.Sleep(350);
                try
                {
                    string alt = destFile + ".sqtmp";
                    File.Copy(srcFile, alt, true);
                    if (File.Exists(destFile))
                        File.Replace(alt, destFile, null, true);
                    else
                        File.Move(alt, destFile);
                    return;
                }
                catch (Exception ex2)
                {
                    last = ex2;
                    // Removes a leftover temporary copy so it does not stay in the install folder
                    // between rounds.
                    try { if (File.Exists(destFile + ".sqtmp")) File.Delete(destFile + ".sqtmp"); } catch { }
                }
            }
        }

        string name = Path.GetFileName(destFile);
        // Only the final round's exception decides the message; access denied gets advice about
        // running windows and antivirus.
        if (last is UnauthorizedAccessException)
            throw new IOException("Access denied writing \"" + name + "\". Close any running Squid window or check antivirus and retry.");
        throw new IOException("Failed writing \"" + name + "\": " + (last != null ? last.Message : "unknown error"));
    }

    public static void InstallPayload(string target, Action<double, string> progress)
    {
        // Unpack to %TEMP% first, then copy the files into the target folder.
        string stage = Path.Combine(Path.GetTempPath(), "SquidSetup_" + Process.GetCurrentProcess().Id + "_" + Environment.TickCount);
        try
        {
            if (progress != null) progress(0.05, "Checking install location...");
            // Runs before extraction, so a folder that cannot be written fails the install before
            // the payload is unpacked.
            EnsureWritableDirectory(target);
            ClearReadOnly(target);
            if (progress != null) progress(0.12, "Unpacking installer payload...");
            Directory.CreateDirectory(stage);

            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("SquidPayload"))
            {
                if (payload == null) throw new InvalidOperationException("Embedded installer payload is missing.");
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    // Math.Max keeps the divisor at least 1 for an empty archive.
                    int total = Math.Max(1, archive.Entries.Count);
                    int index = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string dest = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                        // Entries whose resolved path does not start with the staging folder, such
                        // as names climbing out with "..", are skipped rather than extracted.
                        if (!dest.StartsWith(stage, StringComparison.OrdinalIgnoreCase)) continue;
                        // Zip names ending in a separator are directory entries and get only a
                        // folder.
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(dest);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            entry.ExtractToFile(dest, true);
                        }
                        index++;
                        // Extraction covers 0.12 to 0.42 of the bar, reported every 25 entries;
                        // with 100 entries, the 50th gives 0.12 + 0.30 * 50 / 100 = 0.27.
                        if (index % 25 == 0 && progress != null)
                            progress(0.12 + 0.30 * index / total, "Preparing " + entry.Name);
                    }
                }
            }

            string[] files = Directory.GetFiles(stage, "*", SearchOption.AllDirectories);
            int fileTotal = Math.Max(1, files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                string src = files[i];
                // Strips the staging prefix to get the path relative to the archive root, which is
                // then rebuilt under the target.
                string rel = src.Substring(stage.Length).TrimStart('\\', '/');
                string dest = Path.Combine(target, rel);
                CopyWithRetry(src, dest);
                // Copying covers 0.42 to 0.92, reported every 12th file and on the last; with 24
                // files, the first reports 0.42 + 0.50 * 1 / 24 ≈ 0.44 and the last 0.92.
                if ((i % 12 == 0 || i == files.Length - 1) && progress != null)
                    progress(0.42 + 0.50 * (i + 1) / fileTotal, "Installing " + Path.GetFileName(dest));
            }
        }
        finally
        {
            // The staging folder is deleted whether the install succeeded or threw, and cleanup
            // errors never hide the original exception.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
        }
    }

    /// <summary>
    /// Builds a .lnk through the WScript.Shell COM object using late-bound InvokeMember calls, so
    /// no interop assembly is referenced; the icon uses index 0 of the given file.
    /// </summary>
    static void CreateShortcut(string linkPath, string exe, string workdir, string icon)
    {
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
        Type t = link.GetType();
        t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
        t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workdir });
        t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { icon + ",0" });
        t.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Squid" });
        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    public static void FinishShell(string target, bool desktopShortcut, bool startMenuShortcut)
    {
        string exe = Path.Combine(target, "Squid.exe");
        string icon = Path.Combine(target, "app", "build", "icons", "icon.ico");
        // Falls back to the executable's own icon when the bundled .ico is absent.
        if (!File.Exists(icon)) icon = exe;
        if (desktopShortcut) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Squid.lnk"), exe, target, icon);
        if (startMenuShortcut) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Squid.lnk"), exe, target, icon);

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "Squid");
            key.SetValue("DisplayVersion", AppVersion);
            key.SetValue("Publisher", "Squid");
            key.SetValue("InstallLocation", target);
            key.SetValue("DisplayIcon", exe);
            // Both uninstall commands run the installed executable with --uninstall.
            key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall");
            // NoModify and NoRepair hide the Modify and Repair actions for this entry in the
            // Windows uninstall list.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // A fixed size value, not measured from the installed files.
            key.SetValue("EstimatedSize", 120000, RegistryValueKind.DWord);
        }
    }

    public static void StartApp(string target)
    {
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = Path.Combine(target, "Squid.exe");
        psi.WorkingDirectory = target;
        // Started through the shell, and the installer does not wait for the launched process.
        psi.UseShellExecute = true;
        Process.Start(psi);
    }
}

internal static class Program
{
    /// <summary>
    /// WPF windows and the COM shortcut object both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        List<string> argv = new List<string>(args);
        string target = Installer.DefaultDir();
        int di = argv.IndexOf("--dir");
        // The value after --dir is used only if it exists and is not blank; "--dir" as the last
        // argument keeps the default folder.
        if (di >= 0 && di + 1 < argv.Count && !string.IsNullOrWhiteSpace(argv[di + 1])) target = argv[di + 1];
        bool silent = argv.Contains("--silent");
        // Shortcuts and registration are on by default and turned off only by --no-shell.
        bool shell = !argv.Contains("--no-shell");
        bool launch = argv.Contains("--launch");
        Installer.Log("start target=" + target + " silent=" + silent + " shell=" + shell);

        if (silent)
        {
            try
            {
                Installer.CloseRunning(target);
                Installer.InstallPayload(target, null);
                if (shell) Installer.FinishShell(target, true, true);
                // Launch needs both --launch and shell integration, so "--silent --no-shell
                // --launch" installs without starting the app.
                if (launch && shell) Installer.StartApp(target);
                Installer.Log("done " + target);
            }
            catch (Exception ex)
            {
                Installer.Log("failed " + target + " " + ex.GetType().FullName + " hr=0x" + ex.HResult.ToString("X8") + " " + ex.Message);
                // Exit code 1 tells a calling script that the silent install failed.
                Environment.ExitCode = 1;
            }
            return;
        }

        // The window receives the target and shell flag, but not the launch flag.
        RunWindow(target, shell);
    }

    // Kept out of Main so that the silent mode runs where WPF cannot be loaded (Mono).
    static void RunWindow(string target, bool shell)
    {
        Application app = new Application();
        // Run blocks until the setup window closes and the application shuts down.
        app.Run(new SetupWindow(target, shell));
    }
}
