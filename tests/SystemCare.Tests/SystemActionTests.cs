/*
 * Drives SystemActionService.RunAsync by action id and checks the Success, Message and Detail it
 * returns, using the app folders from one AppPaths instance. Actions that need elevation write a
 * PowerShell helper into UpdatesDir before starting it. The tests delete that helper first, expect
 * the start itself to throw, then read what was written. The Wi-Fi test puts a shell script named
 * netsh at the head of PATH so both Wi-Fi actions parse known output. ProcessRunner and
 * HardwareInventoryService are also checked directly for stream capture and section layout.
 */
using System.ComponentModel;
using GardeLia.SystemCare.Models;
using GardeLia.SystemCare.Services;

namespace GardeLia.SystemCare.Tests;

public class SystemActionTests
{
    private readonly AppPaths _paths = new();
    private readonly SystemActionService _actions;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own service over the shared
    /// folders.
    /// </summary>
    public SystemActionTests() => _actions = new SystemActionService(_paths, new ProcessRunner());

    /// <summary>
    /// Helpers are saved as UpdatesDir/&lt;name&gt;.ps1; deleting one before a run means any file
    /// found afterwards was written by that run.
    /// </summary>
    private string ScriptPath(string name) => Path.Combine(_paths.UpdatesDir, name + ".ps1");

    [Fact]
    public async Task FolderPreviewListsTwelveFoldersAndMovesNothing()
    {
        var result = await _actions.RunAsync("folder-preview");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.True(result.Success);
        Assert.Contains("No files were moved.", result.Detail);
        Assert.Contains("Source root: " + home, result.Detail);
        // The target root is always D:\Users\<user name>, whatever the source root is.
        Assert.Contains(@"Target root: D:\Users\" + Environment.UserName, result.Detail);
        // Each planned folder move is one line containing " -> ", and there must be exactly
        // twelve.
        Assert.Equal(12, result.Detail.Split(Environment.NewLine).Count(line => line.Contains(" -> ")));
    }

    [Fact]
    public async Task SettingsShowRuntimePathsAndUnknownIdsFail()
    {
        var settings = await _actions.RunAsync("settings");
        Assert.Contains("Runtime: " + _paths.RuntimeDir, settings.Detail);
        Assert.Contains("Driver Vault: " + _paths.DriverBackupsDir, settings.Detail);
        Assert.False((await _actions.RunAsync("no-such-action")).Success);
    }

    [Fact]
    public async Task RdpPortIsCheckedThenWrittenIntoTheHelper()
    {
        File.Delete(ScriptPath("rdp_port"));
        // 0 and 65536 sit just outside the TCP port range; both are refused before any helper is
        // written.
        foreach (var port in new[] { 0, 65536 })
        {
            Assert.False((await _actions.RunAsync("rdp-port", port)).Success);
        }
        Assert.False(File.Exists(ScriptPath("rdp_port")));

        // The UAC start (runas) is not available on Linux; the helper script is written before it.
        await Assert.ThrowsAsync<Win32Exception>(() => _actions.RunAsync("rdp-port", 3390));
        var script = File.ReadAllText(ScriptPath("rdp_port"));
        Assert.Contains("$logPath = ", script);
        Assert.Contains("function Write-SystemCareLog", script);
        Assert.Contains("Write-SystemCareLog 'RDP port setup started'", script);
        Assert.Contains("Write-SystemCareLog 'RDP port setup complete'", script);
        // The same port appears in the registry value, the firewall rule name and its localport,
        // so 3390 must show up in all three.
        Assert.Contains("/v PortNumber /t REG_DWORD /d 3390 /f", script);
        Assert.Contains(@"name=""gardeLia-RDP-3390"" dir=in action=allow protocol=TCP localport=3390", script);
    }

    [Fact]
    public async Task DriverVaultRestoreUsesTheNewestBackupByWriteTime()
    {
        // With the vault folder gone, the restore reports a missing backup instead of failing on
        // the directory.
        if (Directory.Exists(_paths.DriverBackupsDir)) Directory.Delete(_paths.DriverBackupsDir, true);
        var missing = await _actions.RunAsync("driver-vault-restore");
        Assert.Equal("No Driver Vault backup was found.", missing.Message);

        // The older name was written last, so it is the newest backup; it has no drivers folder.
        var newest = Directory.CreateDirectory(Path.Combine(_paths.DriverBackupsDir, "SystemCareDriverBackup_20200101_000000"));
        // Creating the drivers subfolder updates its parent's write time to now. Without moving
        // that time back a day, the 2025 folder would be the newest by both name and time, and the
        // test could not tell which rule picks it.
        var older = Directory.CreateDirectory(Path.Combine(_paths.DriverBackupsDir, "SystemCareDriverBackup_20250101_000000", "drivers")).Parent!;
        Directory.SetLastWriteTimeUtc(older.FullName, DateTime.UtcNow.AddDays(-1));
        var result = await _actions.RunAsync("driver-vault-restore");
        Assert.False(result.Success);
        Assert.Equal("The latest Driver Vault backup has no drivers folder.", result.Message);
        // Detail holds the chosen backup folder, which proves the 2020 folder won on write time.
        Assert.Equal(newest.FullName, result.Detail);
    }

    [Fact]
    public async Task WifiStatusAndRecoveryReadNetsh()
    {
        // A stand-in netsh on PATH prints <last argument>.txt from its own folder.
        var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "systemcare-netsh-" + Guid.NewGuid().ToString("N")));
        var netsh = Path.Combine(bin.FullName, "netsh");
        // The script prints the file named by its third argument, so the text files below are
        // named after that word: interfaces and profiles.
        File.WriteAllText(netsh, "#!/bin/sh\ncat \"$(dirname \"$0\")/$3.txt\"\n");
        // Without the execute bit the process start could not launch the script found on PATH.
        File.SetUnixFileMode(netsh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first on PATH makes this netsh win over any other on the machine.
        Environment.SetEnvironmentVariable("PATH", bin.FullName + Path.PathSeparator + path);
        try
        {
            File.WriteAllText(Path.Combine(bin.FullName, "interfaces.txt"), "There is 1 interface on the system:\r\n\r\n    Name                   : Wi-Fi\r\n    State                  : disconnected\r\n");
            // HomeNet is the first user profile listed, ahead of Office.
            File.WriteAllText(Path.Combine(bin.FullName, "profiles.txt"), "Profiles on interface Wi-Fi:\r\n\r\nGroup policy profiles (read only)\r\n---------------------------------\r\n    <None>\r\n\r\nUser profiles\r\n-------------\r\n    All User Profile     : HomeNet\r\n    All User Profile     : Office\r\n");
            var status = await _actions.RunAsync("wifi-status");
            Assert.Contains("=== Interfaces ===", status.Detail);
            Assert.Contains("State                  : disconnected", status.Detail);
            Assert.Contains("=== Profiles ===", status.Detail);
            Assert.Contains("All User Profile     : HomeNet", status.Detail);

            File.Delete(ScriptPath("wifi_recovery"));
            await Assert.ThrowsAsync<Win32Exception>(() => _actions.RunAsync("wifi-recovery"));
            var script = File.ReadAllText(ScriptPath("wifi_recovery"));
            // Recovery builds its connect command from the parsed output: the interface name Wi-Fi
            // and the first user profile, HomeNet.
            Assert.Contains("netsh wlan connect name='HomeNet' interface='Wi-Fi'", script);

            // With no interface in the output, recovery returns a failed result instead of trying
            // to start an elevated helper, so nothing throws here.
            File.WriteAllText(Path.Combine(bin.FullName, "interfaces.txt"), "There is 0 interface on the system:\r\n");
            var failed = await _actions.RunAsync("wifi-recovery");
            Assert.False(failed.Success);
            Assert.Equal("Wi-Fi recovery could not start.", failed.Message);
        }
        finally
        {
            // Tests run one at a time, so no other test sees the changed PATH before it is
            // restored here.
            Environment.SetEnvironmentVariable("PATH", path);
            bin.Delete(true);
        }
    }

    [Fact]
    public async Task DriverHelpersShipBesideTheApp()
    {
        // The check and install batch files have to be present in the app's output folder for
        // these actions to get past their lookup.
        Assert.True(File.Exists(_paths.CheckDriversBat));
        Assert.True(File.Exists(_paths.InstallDriversBat));
        // The helpers are found, so the runs reach the start of cmd.exe, which Linux does not have.
        await Assert.ThrowsAsync<Win32Exception>(() => _actions.RunAsync("hardware-report"));
        await Assert.ThrowsAsync<Win32Exception>(() => _actions.RunAsync("install-drivers"));
    }

    [Fact]
    public async Task RunHiddenCapturesBothStreamsAndTheExitCode()
    {
        var progress = new ProgressLog<RunActivityUpdate>();
        // Exit code 3 is nonzero, so the last progress report must carry the Warning state; Output
        // merges both streams.
        var result = await new ProcessRunner().RunHiddenAsync("sh", "-c \"echo out-line; echo err-line >&2; exit 3\"", _paths.AppRoot, false, progress);
        Assert.Equal(3, result.ExitCode);
        Assert.Contains("out-line", result.Output);
        Assert.Contains("err-line", result.Output);
        // The two streams arrive in no fixed order, so the lines are sorted before they are
        // compared.
        Assert.Equal(["err-line", "out-line"], progress.Items.Select(update => update.OutputLine).OfType<string>().Order());
        Assert.Equal("Warning", progress.Items[^1].State);

        // With free pool threads, as in the app, the handlers of two busy streams run at once;
        // every line of each is kept.
        ThreadPool.SetMinThreads(8, 8);
        var busy = await new ProcessRunner().RunHiddenAsync("sh", "-c \"seq 300000 & seq 300000 >&2; wait\"", _paths.AppRoot);
        // Two runs of 300,000 lines give 600,000. Joined by NewLine with no trailing separator,
        // Split returns exactly that count, so one lost line or an extra trailing newline would
        // both fail.
        Assert.Equal(600000, busy.Output.Split(Environment.NewLine).Length);
    }

    [Fact]
    public void HardwareInventoryBuildsEverySectionEvenWhenWmiFails()
    {
        // The hint passed in comes back on every section.
        var sections = new HardwareInventoryService().GetSections("Click to copy");
        Assert.Equal(15, sections.Count);
        foreach (var section in sections)
        {
            // Each CopyText opens with the title, a newline, then a row of '=' as long as the
            // title, for example six '=' under a six-character title.
            Assert.StartsWith(section.Title + Environment.NewLine + new string('=', section.Title.Length) + Environment.NewLine, section.CopyText);
            Assert.NotEmpty(section.Items);
            Assert.Equal("Click to copy", section.CopyHint);
        }
    }
}
