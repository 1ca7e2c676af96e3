/*
 * Maps an action id to a handler and wraps each outcome in a SystemActionResult. Read-only
 * handlers run a helper batch file or netsh queries through ProcessRunner and wait for them.
 * Privileged handlers build a PowerShell script and hand it to StartElevatedPowerShellScript,
 * returning as soon as it starts. Those scripts use $logPath and Write-SystemCareLog without
 * defining them, so they depend on the environment that method runs them in. Driver vault actions
 * go to a DriverVaultService that shares the same AppPaths and ProcessRunner.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GardeLia.SystemCare.Models;

namespace GardeLia.SystemCare.Services;

public sealed class SystemActionService
{
    private readonly AppPaths _paths;
    private readonly ProcessRunner _runner;
    /// <summary>
    /// Built in the constructor from the same paths and runner rather than injected, so driver
    /// vault actions always use this service's AppPaths.
    /// </summary>
    private readonly DriverVaultService _driverVault;

    public SystemActionService(AppPaths paths, ProcessRunner runner)
    {
        _paths = paths;
        _runner = runner;
        _driverVault = new DriverVaultService(paths, runner);
    }

    /// <summary>
    /// Dispatches on an exact, case-sensitive match of actionId. An unknown id returns a failed
    /// result instead of throwing, but exceptions from handlers such as RequireFile still reach the
    /// caller. rdpPort is read only by "rdp-port", and a null port becomes 1010.
    /// </summary>
    public async Task<SystemActionResult> RunAsync(string actionId, int? rdpPort = null, IProgress<RunActivityUpdate>? progress = null)
    {
        // Runs before every action, including unknown ids, so each handler can rely on whatever
        // Ensure prepares.
        _paths.Ensure();

        return actionId switch
        {
            "hardware-report" => await CreateHardwareReportAsync(progress),
            "install-drivers" => await InstallMissingDriversAsync(progress),
            "driver-vault-backup" => _driverVault.CreateBackup(progress),
            "driver-vault-restore" => _driverVault.RestoreLatestBackup(progress),
            "open-driver-vault" => _driverVault.OpenBackups(),
            "wifi-status" => await ShowWifiStatusAsync(progress),
            "wifi-recovery" => await RecoverWifiAsync(progress),
            "daily-maintenance" => InstallDailyMaintenance(progress),
            "anti-restart" => ApplyAntiRestartHardening(progress),
            "rdp-port" => SetRdpPort(rdpPort ?? 1010, progress),
            "folder-preview" => PreviewUserFolders(),
            "open-logs" => OpenLogs(),
            "settings" => ShowSettings(),
            _ => new SystemActionResult("SystemCare", "No runner is registered for this action.", actionId, false, false)
        };
    }

    private async Task<SystemActionResult> CreateHardwareReportAsync(IProgress<RunActivityUpdate>? progress)
    {
        // Throws FileNotFoundException before anything is launched if the batch file is absent, so
        // the caller gets an exception rather than a result.
        RequireFile(_paths.CheckDriversBat);
        var result = await _runner.RunBatchHiddenAsync(_paths.CheckDriversBat, _paths.RuntimeDir, false, progress);
        // Takes the newest matching file by last write time, so if the batch wrote no new report,
        // an older report from a previous run is shown.
        var newest = GetLatest(_paths.ReportsDir, "PC_Driver_Report_*.txt");
        var output = new StringBuilder();
        output.AppendLine(result.Output);
        output.AppendLine();
        output.AppendLine(newest is null ? "No report file was found." : "Latest report: " + newest.FullName);
        // Success is tied to exit code 0; for example, exit code 1 still returns a result, but
        // with the "warnings" summary and success false. The fourth argument is false here and
        // true only in the handlers that launch elevated helpers.
        return new SystemActionResult("Create Hardware Report", result.ExitCode == 0 ? "Hardware report completed." : "Hardware report finished with warnings.", output.ToString().Trim(), false, result.ExitCode == 0, result.ProcessName, result.ProcessId, newest?.FullName);
    }

    private async Task<SystemActionResult> InstallMissingDriversAsync(IProgress<RunActivityUpdate>? progress)
    {
        RequireFile(_paths.InstallDriversBat);
        var result = await _runner.RunBatchHiddenAsync(_paths.InstallDriversBat, _paths.RuntimeDir, true, progress);
        var newest = GetLatest(_paths.ReportsDir, "Driver_AutoInstall_*.log");
        // Unlike the hardware report, the detail holds only the log path, not the batch output,
        // which was already streamed through progress.
        return new SystemActionResult("Auto Install Missing Drivers", result.ExitCode == 0 ? "Driver installer finished." : "Driver installer finished with warnings.", newest is null ? "No install log was found yet." : "Latest install log: " + newest.FullName, false, result.ExitCode == 0, result.ProcessName, result.ProcessId, newest?.FullName);
    }

    private async Task<SystemActionResult> ShowWifiStatusAsync(IProgress<RunActivityUpdate>? progress)
    {
        progress?.Report(new RunActivityUpdate("Running", "Reading Wi-Fi interfaces with netsh.", "netsh.exe"));
        // The two netsh queries run one after the other, and the result reports the process name
        // and id of the second (profiles) query.
        var interfaces = await _runner.RunHiddenAsync("netsh", "wlan show interfaces", _paths.AppRoot, false, progress);
        progress?.Report(new RunActivityUpdate("Running", "Reading saved Wi-Fi profiles with netsh.", "netsh.exe"));
        var profiles = await _runner.RunHiddenAsync("netsh", "wlan show profiles", _paths.AppRoot, false, progress);
        var output = $"gardeLia SystemCare - Wi-Fi Status\nGenerated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n=== Interfaces ===\n{interfaces.Output}\n\n=== Profiles ===\n{profiles.Output}";
        return new SystemActionResult("Wi-Fi Status", "Wi-Fi status collected.", output, false, true, profiles.ProcessName, profiles.ProcessId);
    }

    private async Task<SystemActionResult> RecoverWifiAsync(IProgress<RunActivityUpdate>? progress)
    {
        progress?.Report(new RunActivityUpdate("Checking", "Detecting Wi-Fi interface and active profile.", "netsh.exe"));
        var interfaces = await _runner.RunHiddenAsync("netsh", "wlan show interfaces", _paths.AppRoot, false, progress);
        var profiles = await _runner.RunHiddenAsync("netsh", "wlan show profiles", _paths.AppRoot, false, progress);
        // Multiline mode makes ^ and $ match per line, so only the first "Name : ..." line is used
        // when several adapters are listed. Because . also matches \r, the captured value can end
        // in \r, which MatchFirst's Trim removes; "    Name : Wi-Fi\r" yields "Wi-Fi".
        var interfaceName = MatchFirst(interfaces.Output, @"^\s*Name\s*:\s*(.+)$");
        var profileName = MatchFirst(interfaces.Output, @"^\s*Profile\s*:\s*(.+)$");
        if (string.IsNullOrWhiteSpace(profileName))
        {
            // Fallback when not connected: this takes the first line of the profile list that has
            // a colon followed by text on the same line, so the result is a saved profile rather
            // than the active one.
            profileName = MatchFirst(profiles.Output, @":[ \t]*(\S.*)$");
        }
        // Both values are needed to build the script; without either one no elevated process is
        // started and success is false.
        if (string.IsNullOrWhiteSpace(interfaceName) || string.IsNullOrWhiteSpace(profileName))
        {
            return new SystemActionResult("Recover Wi-Fi", "Wi-Fi recovery could not start.", "SystemCare could not detect both a Wi-Fi interface and an active/saved profile.", false, false);
        }

        // Every interpolated name goes through QuotePowerShell before it is embedded. The order
        // matters: flush DNS, disconnect, disable and re-enable the adapter, reconnect the chosen
        // profile, then renew DHCP. The sleeps give the adapter time to come back before the next
        // command runs against it.
        var script = $@"Write-SystemCareLog ('Interface: ' + {ProcessRunner.QuotePowerShell(interfaceName)})
Write-SystemCareLog ('Profile: ' + {ProcessRunner.QuotePowerShell(profileName)})
ipconfig /flushdns | Out-File $logPath -Append
netsh wlan disconnect interface={ProcessRunner.QuotePowerShell(interfaceName)} | Out-File $logPath -Append
Start-Sleep -Seconds 3
netsh interface set interface name={ProcessRunner.QuotePowerShell(interfaceName)} admin=disable | Out-File $logPath -Append
Start-Sleep -Seconds 5
netsh interface set interface name={ProcessRunner.QuotePowerShell(interfaceName)} admin=enable | Out-File $logPath -Append
Start-Sleep -Seconds 12
netsh wlan connect name={ProcessRunner.QuotePowerShell(profileName)} interface={ProcessRunner.QuotePowerShell(interfaceName)} | Out-File $logPath -Append
Start-Sleep -Seconds 8
ipconfig /renew {ProcessRunner.QuotePowerShell(interfaceName)} | Out-File $logPath -Append
netsh wlan show interfaces | Out-File $logPath -Append";
        // Returns once the helper has started; the recovery steps complete later and their outcome
        // is only visible in the log file.
        var elevated = _runner.StartElevatedPowerShellScript("Wi-Fi recovery", script, "wifi_recovery", _paths, progress);
        // Success here means the helper was launched, not that Wi-Fi came back.
        return new SystemActionResult("Recover Wi-Fi", "Elevated Wi-Fi recovery helper started.", $"Interface: {interfaceName}\r\nProfile: {profileName}\r\nLog file: {elevated.LogPath}", true, true, "powershell.exe", elevated.ProcessId, elevated.LogPath);
    }

    private SystemActionResult InstallDailyMaintenance(IProgress<RunActivityUpdate>? progress)
    {
        // The outer script writes a second script to daily_repair.ps1 from a here-string.
        // Backticks escape its $ signs, so $log, $drives and $d are evaluated each time the daily
        // script runs, not during setup. schtasks /f replaces any existing task of the same name,
        // so rerunning this action updates the task instead of failing. The daily script scans
        // disks, runs SFC and DISM, optimizes fixed volumes and clears temp folders.
        var script = @"New-Item -ItemType Directory -Force -Path ""C:\AutoMaintenance\Logs"" | Out-Null
$repair = ""C:\AutoMaintenance\daily_repair.ps1""
$repairScript = @""
`$log=""C:\AutoMaintenance\Logs\repair_`$(Get-Date -Format yyyy-MM-dd_HH-mm-ss).log""
function log([string]`$m){`$t=""[`$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')] `$m"";`$t | Tee-Object -FilePath `$log -Append}
log ""=== Maintenance Start ===""
log ""NO REBOOT MODE ENABLED""
log ""Checking disk health""
Get-PhysicalDisk | Out-File `$log -Append
`$drives=Get-CimInstance Win32_LogicalDisk -Filter ""DriveType=3"" | Select-Object -ExpandProperty DeviceID
foreach(`$d in `$drives){ log ""CHKDSK scan `$d""; cmd /c ""chkdsk `$d /scan"" | Out-File `$log -Append }
foreach(`$d in `$drives){ `$letter=`$d.Replace("":"",""""); log ""Repair-Volume scan `$letter""; Repair-Volume -DriveLetter `$letter -Scan -ErrorAction SilentlyContinue | Out-File `$log -Append }
log ""Repair system files""; cmd /c ""sfc /scannow"" | Out-File `$log -Append
log ""Repair Windows image""; cmd /c ""DISM /Online /Cleanup-Image /RestoreHealth"" | Out-File `$log -Append
Get-Volume | Where-Object DriveType -eq 'Fixed' | ForEach-Object { Optimize-Volume -DriveLetter `$_.DriveLetter -Verbose } | Out-File `$log -Append
Remove-Item ""`$env:TEMP\*"" -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item ""C:\Windows\Temp\*"" -Recurse -Force -ErrorAction SilentlyContinue
log ""Maintenance complete""
""@
$repairScript | Out-File -FilePath $repair -Encoding UTF8
schtasks /create /tn ""DailySafeRepair_NoReboot"" /tr ""powershell.exe -ExecutionPolicy Bypass -File C:\AutoMaintenance\daily_repair.ps1"" /sc daily /st 02:00 /rl highest /f | Out-File $logPath -Append";
        // Only the setup is elevated here; the daily task itself runs under schtasks' highest run
        // level at 02:00.
        var elevated = _runner.StartElevatedPowerShellScript("Daily safe repair task setup", script, "daily_safe_repair_setup", _paths, progress);
        return new SystemActionResult("Install Daily Maintenance", "Elevated maintenance setup helper started.", "Log file: " + elevated.LogPath, true, true, "powershell.exe", elevated.ProcessId, elevated.LogPath);
    }

    private SystemActionResult ApplyAntiRestartHardening(IProgress<RunActivityUpdate>? progress)
    {
        // Sets Windows Update and crash-control registry values, switches wuauserv to manual start
        // and stops it, disables listed UpdateOrchestrator and related tasks, and turns
        // hibernation off. It then writes a cmd watchdog that repeats the task disables and
        // service setting, deletes any existing watchdog task, and recreates it to run daily at
        // 00:10. The watchdog's output goes to nul, so its daily runs leave nothing in the log.
        var script = @"New-Item -ItemType Directory -Force -Path ""C:\AutoMaintenance"" | Out-Null
reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate"" /f | Out-File $logPath -Append
reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"" /f | Out-File $logPath -Append
reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"" /v NoAutoRebootWithLoggedOnUsers /t REG_DWORD /d 1 /f | Out-File $logPath -Append
reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"" /v AUOptions /t REG_DWORD /d 2 /f | Out-File $logPath -Append
reg add ""HKLM\SYSTEM\CurrentControlSet\Control\CrashControl"" /v AutoReboot /t REG_DWORD /d 0 /f | Out-File $logPath -Append
reg add ""HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\Maintenance"" /v MaintenanceDisabled /t REG_DWORD /d 1 /f | Out-File $logPath -Append
sc.exe config wuauserv start= demand | Out-File $logPath -Append
sc.exe stop wuauserv | Out-File $logPath -Append
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\Reboot"" /disable | Out-File $logPath -Append
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\Schedule Scan"" /disable | Out-File $logPath -Append
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\Maintenance Install"" /disable | Out-File $logPath -Append
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\USO_UxBroker"" /disable | Out-File $logPath -Append
schtasks /change /tn ""\Microsoft\Windows\WindowsUpdate\Scheduled Start"" /disable | Out-File $logPath -Append
schtasks /change /tn ""\Microsoft\Windows\WaaSMedic\PerformRemediation"" /disable | Out-File $logPath -Append
powercfg -h off | Out-File $logPath -Append
$watchdog = ""C:\AutoMaintenance\anti_reboot_watchdog.cmd""
@""
@echo off
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\Reboot"" /disable >nul 2>&1
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\Schedule Scan"" /disable >nul 2>&1
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\Maintenance Install"" /disable >nul 2>&1
schtasks /change /tn ""\Microsoft\Windows\UpdateOrchestrator\USO_UxBroker"" /disable >nul 2>&1
sc config wuauserv start= demand >nul 2>&1
exit /b 0
""@ | Out-File -FilePath $watchdog -Encoding ASCII
schtasks /delete /tn ""AntiAutoRestartWatchdog"" /f | Out-File $logPath -Append
schtasks /create /tn ""AntiAutoRestartWatchdog"" /tr ""`""$watchdog`"""" /sc daily /st 00:10 /rl highest /f | Out-File $logPath -Append";
        var elevated = _runner.StartElevatedPowerShellScript("Anti restart hardening", script, "anti_restart", _paths, progress);
        return new SystemActionResult("Apply Anti Restart Hardening", "Elevated hardening helper started.", "Log file: " + elevated.LogPath, true, true, "powershell.exe", elevated.ProcessId, elevated.LogPath);
    }

    private SystemActionResult SetRdpPort(int port, IProgress<RunActivityUpdate>? progress)
    {
        // Out-of-range ports such as 0 or 70000 are rejected before anything elevated starts; the
        // default 1010 passes.
        if (port is < 1 or > 65535)
        {
            return new SystemActionResult("Set RDP Port", "Port must be between 1 and 65535.", $"Received: {port}", false, false);
        }
        // port is an int, so only digits are interpolated into the command. It sets the RDP
        // listener port in the registry and opens an inbound TCP firewall rule whose name includes
        // that port number.
        var script = $@"reg add ""HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"" /v PortNumber /t REG_DWORD /d {port} /f | Out-File $logPath -Append
netsh advfirewall firewall add rule name=""gardeLia-RDP-{port}"" dir=in action=allow protocol=TCP localport={port} | Out-File $logPath -Append";
        var elevated = _runner.StartElevatedPowerShellScript("RDP port setup", script, "rdp_port", _paths, progress);
        return new SystemActionResult("Set RDP Port", "Elevated RDP helper started.", $"Port: {port}\r\nLog file: {elevated.LogPath}", true, true, "powershell.exe", elevated.ProcessId, elevated.LogPath);
    }

    private SystemActionResult PreviewUserFolders()
    {
        var oldRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The target is always on drive D under the current user name, whatever the profile's real
        // location; for user "sam", Desktop maps to D:\Users\sam\Desktop.
        var newRoot = @"D:\Users\" + Environment.UserName;
        string[] folders = ["Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "Favorites", "Contacts", "Links", "Saved Games", "Searches", "3D Objects"];
        var lines = new List<string>
        {
            "gardeLia SystemCare - User Folder Move Preview",
            "",
            "This is preview-only. No files were moved.",
            "Source root: " + oldRoot,
            "Target root: " + newRoot,
            ""
        };
        // Builds one "source -> target" line per folder name with Path.Combine; nothing is checked
        // for existence.
        lines.AddRange(folders.Select(folder => Path.Combine(oldRoot, folder) + " -> " + Path.Combine(newRoot, folder)));
        lines.Add("");
        lines.Add("Apply support should stay as a separate confirmed migration flow.");
        // Reports success unconditionally because it only builds text and touches no files.
        return new SystemActionResult("Preview User Folders", "Folder migration preview generated.", string.Join(Environment.NewLine, lines), false, true);
    }

    private SystemActionResult OpenLogs()
    {
        // Runs Ensure again right before opening the logs folder.
        _paths.Ensure();
        _runner.OpenPath(_paths.LogsDir);
        return new SystemActionResult("Open System Logs", "Opened SystemCare logs folder.", _paths.LogsDir, false, true);
    }

    private SystemActionResult ShowSettings()
    {
        // Detail text is assembled from AppPaths properties plus fixed strings; nothing is read
        // from disk or the network.
        var detail = $"Version: 1.3.0\nApp root: {_paths.AppRoot}\nRuntime: {_paths.RuntimeDir}\nReports: {_paths.ReportsDir}\nLogs: {_paths.LogsDir}\nUpdates: {_paths.UpdatesDir}\nDriver Vault: {_paths.DriverBackupsDir}\n\nPrimary manifest:\nhttps://systemcare-updates.example/update/manifest.json\n\nFallback manifest:\nhttps://systemcare-updates.example/updates/system-care.json";
        return new SystemActionResult("Release Settings", "SystemCare runtime paths and update channel.", detail, false, true);
    }

    /// <summary>
    /// Callers use this only for helper batch files, so a missing helper aborts the action with an
    /// exception carrying the path.
    /// </summary>
    private static void RequireFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Required SystemCare helper was not found.", path);
        }
    }

    /// <summary>
    /// Returns null both when the directory is missing and when no file matches. It searches only
    /// the top level and picks the file with the latest UTC last write time.
    /// </summary>
    private static FileInfo? GetLatest(string directory, string filter)
    {
        if (!Directory.Exists(directory))
        {
            return null;
        }
        return new DirectoryInfo(directory)
            .EnumerateFiles(filter, SearchOption.TopDirectoryOnly)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns group 1 trimmed, or an empty string when there is no match; callers treat that empty
    /// or whitespace value as "not found".
    /// </summary>
    private static string MatchFirst(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }
}
