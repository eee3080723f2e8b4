/*
 * xUnit tests drive the Installer through its entry point and its public steps, each in a fresh
 * temporary folder, and check the files, log, registry entry and processes left behind. They cover
 * silent install, reinstall over read-only files, a plain file in the target's place, the per-user
 * uninstall entry, stopping a running app and starting the installed one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    static string NewDir()
    {
        // A GUID in "N" form is 32 hex digits without dashes, so tests never share a folder; the
        // folder itself is not created here.
        return Path.Combine(Path.GetTempPath(), "squid-test-" + Guid.NewGuid().ToString("N"));
    }

    [Fact]
    public void SilentInstallUnpacksPayloadAndLogsDone()
    {
        string t = NewDir();
        // ExitCode is process-wide, so it is reset first to keep an earlier test's value from
        // deciding this check.
        Environment.ExitCode = 0;
        typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--silent", "--no-shell", "--dir", t } });
        Assert.Equal(0, Environment.ExitCode);
        Assert.True(File.Exists(Path.Combine(t, "Squid.exe")));
        // The log must end with the done line for this folder and a CRLF line break.
        Assert.EndsWith(" done " + t + "\r\n", File.ReadAllText(Installer.CurrentLogPath()));
    }

    [Fact]
    public void ReinstallReplacesReadOnlyFiles()
    {
        string t = NewDir();
        Installer.InstallPayload(t, null);
        string exe = Path.Combine(t, "Squid.exe");
        string kept = Path.Combine(t, "kept.txt");
        File.WriteAllText(exe, "old");
        File.WriteAllText(kept, "user file");
        File.SetAttributes(exe, FileAttributes.ReadOnly);
        File.SetAttributes(kept, FileAttributes.ReadOnly);

        Installer.InstallPayload(t, null);

        Assert.NotEqual("old", File.ReadAllText(exe));
        // The user's own file stays in place but must lose its read-only flag.
        Assert.Equal(0, (int)(File.GetAttributes(kept) & FileAttributes.ReadOnly));
    }

    [Fact]
    public void PlainFileAtTargetIsReplacedByInstallFolder()
    {
        string t = NewDir();
        File.WriteAllText(t, "in the way");
        Installer.InstallPayload(t, null);
        Assert.True(File.Exists(Path.Combine(t, "Squid.exe")));
    }

    [Fact]
    public void FinishShellWritesUninstallEntry()
    {
        const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Squid";
        string t = NewDir();
        // The key lives under HKCU, and the finally block removes it even when an assertion fails.
        Installer.FinishShell(t, false, false);
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(uninstallKey))
            {
                Assert.Equal(Installer.AppVersion, key.GetValue("DisplayVersion"));
                Assert.Equal(t, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(t, "Squid.exe") + "\" --uninstall", key.GetValue("UninstallString"));
            }
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(uninstallKey);
        }
    }

    [Fact]
    public void CloseRunningStopsAppAndRemovesWatcherMarker()
    {
        string dir = NewDir();
        Directory.CreateDirectory(dir);
        string fakeApp = Path.Combine(dir, "Squid");
        // Copying sleep to a file named Squid gives a process that the installer finds by that
        // name.
        File.Copy("/bin/sleep", fakeApp);
        string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Squid", "rename-watcher.pid");
        Directory.CreateDirectory(Path.GetDirectoryName(marker));
        // The marker is written so the test can check that CloseRunning deletes it.
        File.WriteAllText(marker, "1");
        using (Process app = Process.Start(new ProcessStartInfo(fakeApp, "60") { UseShellExecute = false }))
        {
            Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("Squid").Length > 0, 5000));
            Installer.CloseRunning(NewDir());
            Assert.True(app.WaitForExit(5000));
        }
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void StartAppRunsInstalledApp()
    {
        string t = NewDir();
        Installer.InstallPayload(t, null);
        Installer.StartApp(t);
        // The stub writes started.txt to its working folder, so this passes only if StartApp runs
        // it with the install folder as working directory.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(t, "started.txt")), 10000));
    }
}
