/*
 * Provides the app's folder layout, saved preferences, driver backup and restore, a WMI hardware
 * inventory, a small dashboard snapshot and self-update. AppPaths holds the shared folder layout,
 * and the driver vault and the updater call Ensure before writing. Both build PowerShell scripts
 * with paths embedded through QuotePowerShell and pass them to
 * ProcessRunner.StartElevatedPowerShellScript. They return once the helper is launched, not when
 * it finishes. The hardware inventory runs one WQL query per section, flattens each instance into
 * labeled rows and renders each section as copyable text. The updater runs in order: CheckAsync,
 * DownloadPortableAsync, then StartApplyHelper, after which the running process must exit.
 */
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using GardeLia.SystemCare.Models;

namespace GardeLia.SystemCare.Services;

/// <summary>
/// Derives every folder and helper-script path from the executable's directory. The properties are
/// computed on each read and touch nothing on disk until Ensure is called.
/// </summary>
public sealed class AppPaths
{
    /// <summary>
    /// The trailing separator is trimmed so AppRoot reads as a plain folder path, and Path.Combine
    /// still joins it correctly for every derived property.
    /// </summary>
    public string AppRoot { get; } = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    public string RuntimeDir => Path.Combine(AppRoot, "runtime");
    public string ReportsDir => Path.Combine(AppRoot, "reports");
    public string LogsDir => Path.Combine(AppRoot, "logs");
    public string UpdatesDir => Path.Combine(AppRoot, "updates");
    public string DriverBackupsDir => Path.Combine(AppRoot, "driver-backups");
    /// <summary>
    /// DriverPacks sits inside runtime, so creating it in Ensure also creates RuntimeDir.
    /// </summary>
    public string DriverPacksDir => Path.Combine(RuntimeDir, "DriverPacks");
    public string CheckDriversBat => Path.Combine(RuntimeDir, "Check-PC-Drivers.bat");
    public string InstallDriversBat => Path.Combine(RuntimeDir, "Auto-Install-Missing-Drivers.bat");
    /// <summary>
    /// Directory.CreateDirectory also creates missing parents and does nothing for folders that
    /// already exist, so this can safely run before every write.
    /// </summary>
    public void Ensure()
    {
        Directory.CreateDirectory(ReportsDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(UpdatesDir);
        Directory.CreateDirectory(DriverBackupsDir);
        Directory.CreateDirectory(DriverPacksDir);
    }
    /// <summary>
    /// The stamp has one-second resolution, so two calls with the same name in the same second
    /// return the same path. For example, name "scan" at 14:05:09 gives
    /// scan_&lt;day&gt;_140509.log.
    /// </summary>
    public string NewLogPath(string name) { Ensure(); var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss"); return Path.Combine(LogsDir, $"{name}_{stamp}.log"); }
}

/// <summary>
/// Reads and writes the language and theme choice as indented JSON in a settings file in the
/// application folder.
/// </summary>
public sealed class AppPreferenceService
{
    private readonly string _settingsPath;

    public AppPreferenceService(AppPaths paths)
    {
        _settingsPath = Path.Combine(paths.AppRoot, "system-care.settings.json");
    }

    /// <summary>
    /// Never throws. A missing file, a file holding the JSON literal null, unreadable JSON or any
    /// IO error all yield the record's defaults, so a damaged settings file silently resets the
    /// choices.
    /// </summary>
    public AppPreferences Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new AppPreferences();
            }

            return JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(_settingsPath)) ?? new AppPreferences();
        }
        catch
        {
            return new AppPreferences();
        }
    }

    /// <summary>
    /// Every failure, such as a read-only application folder, is swallowed. The caller cannot tell
    /// whether the choice was stored, and the next Load may return the previous values.
    /// </summary>
    public void Save(AppPreferences preferences)
    {
        try
        {
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}

/// <summary>
/// These constructor defaults are what Load returns whenever the settings file cannot be used.
/// </summary>
public sealed record AppPreferences(
    AppLanguage Language = AppLanguage.En,
    AppTheme Theme = AppTheme.Light);

/// <summary>
/// Backs up installed third-party drivers to timestamped folders and reinstalls the newest backup,
/// both through elevated PowerShell helpers started by the shared ProcessRunner.
/// </summary>
public sealed class DriverVaultService
{
    private readonly AppPaths _paths;
    private readonly ProcessRunner _runner;

    public DriverVaultService(AppPaths paths, ProcessRunner runner)
    {
        _paths = paths;
        _runner = runner;
    }

    /// <summary>
    /// Returns as soon as the elevated helper is launched. The script fills the folders named in
    /// the result, so they may still be empty when the caller reads them, and whether the export
    /// succeeded shows only in the log.
    /// </summary>
    public SystemActionResult CreateBackup(IProgress<RunActivityUpdate>? progress)
    {
        _paths.Ensure();
        // The second-resolution stamp and the SystemCareDriverBackup_ prefix are what
        // GetLatestBackup searches for.
        var stamp = $"SystemCareDriverBackup_{DateTime.Now:yyyyMMdd_HHmmss}";
        var backupDir = Path.Combine(_paths.DriverBackupsDir, stamp);
        var driversDir = Path.Combine(backupDir, "drivers");
        // In this verbatim interpolated string, doubled quotes become single quotes and doubled
        // braces become the braces of the [ordered] hashtable, while single braces insert the
        // quoted C# values. The script writes an inventory, device metadata, the DISM export, a
        // manifest with the INF count and a README with the restore command into the new folder.
        var script = $@"$backupDir = {ProcessRunner.QuotePowerShell(backupDir)}
$driversDir = {ProcessRunner.QuotePowerShell(driversDir)}
$backupName = {ProcessRunner.QuotePowerShell(stamp)}
New-Item -ItemType Directory -Force -Path $driversDir | Out-Null

$inventoryPath = Join-Path $backupDir ""published-drivers.txt""
$devicesPath = Join-Path $backupDir ""signed-drivers.json""
$exportLogPath = Join-Path $backupDir ""export-driver.log""
$manifestPath = Join-Path $backupDir ""manifest.json""
$readmePath = Join-Path $backupDir ""README.txt""

Write-SystemCareLog ""Driver Vault backup directory: $backupDir""
Write-SystemCareLog ""Collecting published driver inventory with pnputil""
pnputil /enum-drivers | Tee-Object -FilePath $inventoryPath | Out-File $logPath -Append

Write-SystemCareLog ""Collecting signed driver device metadata""
Get-CimInstance Win32_PnPSignedDriver |
    Select-Object DeviceName, Manufacturer, DriverProviderName, DriverVersion, DriverDate, InfName, IsSigned, DeviceClass, DeviceID |
    Sort-Object DeviceClass, DeviceName |
    ConvertTo-Json -Depth 4 |
    Out-File -FilePath $devicesPath -Encoding UTF8

Write-SystemCareLog ""Exporting third-party drivers with DISM""
dism /online /export-driver /destination:$driversDir | Tee-Object -FilePath $exportLogPath | Out-File $logPath -Append

$driverCount = @(Get-ChildItem -Path $driversDir -Filter ""*.inf"" -Recurse -ErrorAction SilentlyContinue).Count
$manifest = [ordered]@{{
    product = ""gardeLia SystemCare Driver Vault""
    schemaVersion = 1
    createdAt = (Get-Date).ToUniversalTime().ToString(""o"")
    computerName = $env:COMPUTERNAME
    userName = $env:USERNAME
    backupName = $backupName
    backupPath = $backupDir
    driversPath = $driversDir
    inventoryPath = $inventoryPath
    devicesPath = $devicesPath
    exportLogPath = $exportLogPath
    driverInfCount = $driverCount
    restoreCommand = ""pnputil /add-driver `""$driversDir\*.inf`"" /subdirs /install""
    note = ""Generated by gardeLia SystemCare. Review drivers before restoring on another Windows installation.""
}}
$manifest | ConvertTo-Json -Depth 4 | Out-File -FilePath $manifestPath -Encoding UTF8

@""
gardeLia SystemCare Driver Vault

Backup: $backupDir
Drivers: $driversDir
Published driver inventory: $inventoryPath
Signed device metadata: $devicesPath
Export log: $exportLogPath

Restore from an elevated prompt:
pnputil /add-driver ""$driversDir\*.inf"" /subdirs /install

Always review the backup source before restoring drivers on another machine.
""@ | Out-File -FilePath $readmePath -Encoding UTF8

Write-SystemCareLog ""Driver Vault backup complete. INF files exported: $driverCount""";

        // The log path and process ID from the launch are passed back so the caller can follow the
        // helper.
        var launched = _runner.StartElevatedPowerShellScript("Driver Vault backup", script, "driver_vault_backup", _paths, progress);
        return new SystemActionResult(
            "Create Driver Vault Backup",
            "Elevated Driver Vault backup helper started.",
            $"Backup folder: {backupDir}\r\nDrivers folder: {driversDir}\r\nLog file: {launched.LogPath}",
            true, true, "powershell.exe", launched.ProcessId, launched.LogPath);
    }

    /// <summary>
    /// Chooses the backup by folder modification time rather than by the stamp in its name. It
    /// checks only that a drivers subfolder exists, so an empty drivers folder still starts the
    /// helper.
    /// </summary>
    public SystemActionResult RestoreLatestBackup(IProgress<RunActivityUpdate>? progress)
    {
        _paths.Ensure();
        var latest = GetLatestBackup();
        if (latest is null)
        {
            return new SystemActionResult("Restore Driver Vault Backup", "No Driver Vault backup was found.", "Create a backup first, or place a backup under:\r\n" + _paths.DriverBackupsDir, false, false);
        }

        // Both early returns report failure without starting any process.
        var driversDir = Path.Combine(latest.FullName, "drivers");
        if (!Directory.Exists(driversDir))
        {
            return new SystemActionResult("Restore Driver Vault Backup", "The latest Driver Vault backup has no drivers folder.", latest.FullName, false, false);
        }

        // pnputil adds every INF under driversDir, including subfolders, and installs it on
        // matching devices. Its output is appended to the helper's log.
        var script = $@"$driversDir = {ProcessRunner.QuotePowerShell(driversDir)}
Write-SystemCareLog ""Driver Vault restore source: $driversDir""
Write-SystemCareLog ""Installing INF drivers with pnputil""
pnputil /add-driver ""$driversDir\*.inf"" /subdirs /install | Out-File $logPath -Append
Write-SystemCareLog ""Driver Vault restore command finished""";
        var launched = _runner.StartElevatedPowerShellScript("Driver Vault restore", script, "driver_vault_restore", _paths, progress);
        return new SystemActionResult(
            "Restore Driver Vault Backup",
            "Elevated Driver Vault restore helper started.",
            $"Backup folder: {latest.FullName}\r\nDrivers folder: {driversDir}\r\nLog file: {launched.LogPath}",
            true, true, "powershell.exe", launched.ProcessId, launched.LogPath);
    }

    /// <summary>
    /// Ensure runs first so the folder exists to be opened even before any backup has been made.
    /// </summary>
    public SystemActionResult OpenBackups()
    {
        _paths.Ensure();
        _runner.OpenPath(_paths.DriverBackupsDir);
        return new("Open Driver Vault", "Opened the Driver Vault backup folder.", _paths.DriverBackupsDir, false, true);
    }

    /// <summary>
    /// Uses CreateBackup's naming pattern but reads the clock at its own call. The previewed name
    /// matches the real folder only if both calls fall within the same second.
    /// </summary>
    public string PreviewBackupTarget()
        => Path.Combine(_paths.DriverBackupsDir, $"SystemCareDriverBackup_{DateTime.Now:yyyyMMdd_HHmmss}");

    /// <summary>
    /// Returns null when the backup root is missing or holds no matching top-level folder. A
    /// folder's LastWriteTimeUtc changes when entries directly inside it are added or removed, so
    /// an older backup edited by hand can rank as newest.
    /// </summary>
    public DirectoryInfo? GetLatestBackup()
    {
        if (!Directory.Exists(_paths.DriverBackupsDir))
        {
            return null;
        }

        return new DirectoryInfo(_paths.DriverBackupsDir)
            .EnumerateDirectories("SystemCareDriverBackup_*", SearchOption.TopDirectoryOnly)
            .OrderByDescending(directory => directory.LastWriteTimeUtc)
            .FirstOrDefault();
    }
}

/// <summary>
/// Collects hardware details from WMI and turns them into titled sections of labeled rows, each
/// with a plain-text copy.
/// </summary>
public sealed class HardwareInventoryService
{
    /// <summary>
    /// Runs fifteen queries one after another on the calling thread, and list order is display
    /// order. The same copyHint is attached to every section. Win32_PnPEntity is queried twice,
    /// once filtered to non-zero error codes and once unfiltered, so problem devices appear in both
    /// sections.
    /// </summary>
    public IReadOnlyList<HardwareInfoSection> GetSections(string copyHint)
    {
        var sections = new List<HardwareInfoSection>();
        sections.Add(BuildSingle("Computer", "Machine identity, chassis, and domain/workgroup details.", "Win32_ComputerSystem", ["Name", "Manufacturer", "Model", "SystemType", "Domain", "Workgroup", "PrimaryOwnerName", "UserName", "TotalPhysicalMemory", "NumberOfProcessors", "NumberOfLogicalProcessors", "BootupState"], copyHint));
        sections.Add(BuildSingle("Operating System", "Windows edition, build, architecture, install date, and last boot.", "Win32_OperatingSystem", ["Caption", "Version", "BuildNumber", "OSArchitecture", "SerialNumber", "InstallDate", "LastBootUpTime", "LocalDateTime", "Locale", "MUILanguages", "CurrentTimeZone", "WindowsDirectory", "SystemDirectory"], copyHint));
        sections.Add(BuildSingle("BIOS / Firmware", "BIOS vendor, release, serial, and SMBIOS details.", "Win32_BIOS", ["Manufacturer", "Name", "Version", "SMBIOSBIOSVersion", "ReleaseDate", "SerialNumber", "SMBIOSMajorVersion", "SMBIOSMinorVersion"], copyHint));
        sections.Add(BuildSingle("Mainboard", "Baseboard manufacturer, model, version, and serial.", "Win32_BaseBoard", ["Manufacturer", "Product", "Version", "SerialNumber"], copyHint));
        sections.Add(BuildMany("Processor", "CPU sockets, cores, logical processors, clock speed, and virtualization status.", "Win32_Processor", ["Name", "Manufacturer", "Description", "SocketDesignation", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed", "CurrentClockSpeed", "L2CacheSize", "L3CacheSize", "VirtualizationFirmwareEnabled", "SecondLevelAddressTranslationExtensions", "ProcessorId"], copyHint));
        sections.Add(BuildMany("Memory Modules", "Installed RAM modules with slots, capacity, speed, part numbers, and serials.", "Win32_PhysicalMemory", ["BankLabel", "DeviceLocator", "Capacity", "Speed", "ConfiguredClockSpeed", "Manufacturer", "PartNumber", "SerialNumber", "FormFactor", "MemoryType"], copyHint));
        sections.Add(BuildMany("Graphics", "GPU adapters, VRAM, display mode, and driver versions.", "Win32_VideoController", ["Name", "AdapterCompatibility", "AdapterRAM", "VideoProcessor", "VideoModeDescription", "CurrentHorizontalResolution", "CurrentVerticalResolution", "DriverVersion", "DriverDate", "PNPDeviceID"], copyHint));
        sections.Add(BuildMany("Storage Devices", "Physical disks, buses, capacities, partitions, serials, and PNP IDs.", "Win32_DiskDrive", ["Model", "Caption", "InterfaceType", "MediaType", "Size", "Partitions", "SerialNumber", "FirmwareRevision", "PNPDeviceID"], copyHint));
        sections.Add(BuildMany("Volumes", "Logical drives with file systems, free space, and volume names.", "Win32_LogicalDisk", ["DeviceID", "VolumeName", "FileSystem", "DriveType", "Size", "FreeSpace", "VolumeSerialNumber", "ProviderName"], copyHint));
        sections.Add(BuildMany("Network", "IP-enabled network adapters, MAC addresses, IPs, gateways, DNS, and DHCP.", "Win32_NetworkAdapterConfiguration", ["Description", "MACAddress", "DHCPEnabled", "DHCPServer", "IPAddress", "IPSubnet", "DefaultIPGateway", "DNSServerSearchOrder", "DNSDomain", "ServiceName"], copyHint, where: "IPEnabled = TRUE"));
        sections.Add(BuildMany("Audio", "Detected audio devices and driver status.", "Win32_SoundDevice", ["Name", "Manufacturer", "ProductName", "Status", "PNPDeviceID"], copyHint));
        sections.Add(BuildMany("Display Monitors", "Visible monitor entries reported by Windows.", "Win32_DesktopMonitor", ["Name", "MonitorType", "ScreenWidth", "ScreenHeight", "Status", "PNPDeviceID"], copyHint));
        sections.Add(BuildMany("Battery", "Battery state and chemistry when available.", "Win32_Battery", ["Name", "DeviceID", "BatteryStatus", "EstimatedChargeRemaining", "EstimatedRunTime", "Chemistry", "DesignVoltage"], copyHint));
        sections.Add(BuildMany("Problem Devices", "Plug and Play devices reporting a non-zero configuration error.", "Win32_PnPEntity", ["Name", "Manufacturer", "Service", "Status", "ConfigManagerErrorCode", "PNPClass", "PNPDeviceID"], copyHint, where: "ConfigManagerErrorCode <> 0"));
        sections.Add(BuildMany("Plug and Play Devices", "All visible PnP devices reported by Windows.", "Win32_PnPEntity", ["Name", "Manufacturer", "Service", "Status", "PNPClass", "PNPDeviceID"], copyHint));
        return sections;
    }

    private static HardwareInfoSection BuildSingle(string title, string summary, string scope, IReadOnlyList<string> properties, string copyHint)
    {
        // Only the first instance is used. If the query returns nothing, or returns a record whose
        // rows were all empty, the section shows a status line instead.
        var items = Query(scope, properties).FirstOrDefault() is { Count: > 0 } first ? first : [new("Status", "No data reported")];
        return BuildSection(title, summary, copyHint, items);
    }

    /// <summary>
    /// Each instance becomes an "Item n" header, numbered from 1, whose value is the first
    /// non-blank row's value, followed by its rows with labels indented by two spaces. For example,
    /// a module with BankLabel "BANK 0" gives "Item 1: BANK 0" and then "  Bank Label: BANK 0". A
    /// record with no rows gets the value "Detected". A query error appears as an item whose header
    /// and single row both carry the message.
    /// </summary>
    private static HardwareInfoSection BuildMany(string title, string summary, string scope, IReadOnlyList<string> properties, string copyHint, string? where = null)
    {
        var records = Query(scope, properties, where);
        var items = new List<HardwareInfoItem>();
        for (var index = 0; index < records.Count; index++)
        {
            items.Add(new HardwareInfoItem($"Item {index + 1}", records[index].FirstOrDefault()?.Value ?? "Detected"));
            items.AddRange(records[index].Select(item => item with { Label = "  " + item.Label }));
        }

        // Reached only when the query returned no instances, since an error still produces an
        // item.
        if (items.Count == 0)
        {
            items.Add(new("Status", "No data reported"));
        }

        return BuildSection(title, summary, copyHint, items);
    }

    /// <summary>
    /// The text is the title, an '=' underline of the same length, the summary, a blank line and
    /// one "Label: Value" line per item. Labels are trimmed here, so BuildMany's indentation shows
    /// only in the item list and not in the copied text.
    /// </summary>
    private static HardwareInfoSection BuildSection(string title, string summary, string copyHint, IReadOnlyList<HardwareInfoItem> items)
    {
        var builder = new StringBuilder();
        builder.AppendLine(title).AppendLine(new string('=', title.Length)).AppendLine(summary).AppendLine();
        foreach (var item in items) builder.AppendLine($"{item.Label.Trim()}: {item.Value}");
        return new HardwareInfoSection(title, summary, copyHint, items, builder.ToString().Trim());
    }

    /// <summary>
    /// Returns one row list per WMI instance, in the order WMI yields them.
    /// </summary>
    private static List<List<HardwareInfoItem>> Query(string scope, IReadOnlyList<string> properties, string? where = null)
    {
        var records = new List<List<HardwareInfoItem>>();
        try
        {
            // The class, property names and where clause go into WQL as given, so they must be
            // valid WQL. Every caller passes constant text.
            var selected = string.Join(", ", properties);
            var sql = $"SELECT {selected} FROM {scope}";
            if (!string.IsNullOrWhiteSpace(where)) sql += " WHERE " + where;
            using var searcher = new ManagementObjectSearcher(sql);
            using var results = searcher.Get();
            // Any failure, such as an unknown class or property or denied access, ends the loop.
            // Records already read are kept, and an Error record is appended after them.
            foreach (var value in results.Cast<ManagementObject>())
            {
                // Each ManagementObject is disposed once its values are read.
                using var instance = value;
                var rows = new List<HardwareInfoItem>();
                foreach (var property in properties) rows.Add(new(ToLabel(property), FormatValue(property, value[property])));
                // Rows with blank formatted values are dropped, so unreported properties never
                // appear and a record can end up empty.
                records.Add(rows.Where(row => !string.IsNullOrWhiteSpace(row.Value)).ToList());
            }
        }
        catch (Exception ex)
        {
            records.Add([new("Error", ex.Message)]);
        }
        return records;
    }

    /// <summary>
    /// Inserts a space before an uppercase letter only when the previous character is not
    /// uppercase, so acronyms stay joined. TotalPhysicalMemory gives Total Physical Memory,
    /// L2CacheSize gives L2 Cache Size, MACAddress stays MACAddress, and PNPDeviceID gives
    /// PNPDevice ID.
    /// </summary>
    private static string ToLabel(string property)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < property.Length; index++)
        {
            if (index > 0 && char.IsUpper(property[index]) && !char.IsUpper(property[index - 1])) builder.Append(' ');
            builder.Append(property[index]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// An empty string means the value is hidden, because Query drops such rows.
    /// </summary>
    private static string FormatValue(string property, object? value)
    {
        if (value is null) return "";
        // String arrays such as IPAddress or DNSServerSearchOrder are joined with commas, and an
        // empty array counts as no value.
        if (value is string[] values) return values.Length == 0 ? "" : string.Join(", ", values);
        var text = value.ToString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Any property whose name contains "Date" or "Time" is parsed as a WMI DMTF timestamp.
        // Names that merely contain the word, such as EstimatedRunTime or CurrentTimeZone, fail to
        // parse and fall back to the raw text, so every such value still prints.
        if (property.Contains("Date", StringComparison.OrdinalIgnoreCase) || property.Contains("Time", StringComparison.OrdinalIgnoreCase))
        {
            try { var date = ManagementDateTimeConverter.ToDateTime(text); return date.ToString("yyyy-MM-dd HH:mm:ss"); }
            catch { return text; }
        }
        // Byte counts get a scaled unit plus the raw count. Values that do not parse as unsigned
        // integers are left as text.
        if ((property == "Capacity" || property == "Size" || property == "FreeSpace" || property == "TotalPhysicalMemory" || property == "AdapterRAM") && ulong.TryParse(text, out var bytes)) return FormatBytes(bytes);
        // Covers MaxClockSpeed, CurrentClockSpeed and ConfiguredClockSpeed: 3600 prints as "3,600
        // MHz" with the current culture's separator. Memory Speed does not end with ClockSpeed, so
        // it stays raw.
        if (property.EndsWith("ClockSpeed", StringComparison.OrdinalIgnoreCase) && ulong.TryParse(text, out var mhz)) return $"{mhz:N0} MHz";
        return text;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches PB. For example,
    /// 17179869184 is divided three times to 16 and prints as "16.00 GB (17,179,869,184 bytes)",
    /// while 512 prints as "512.00 B (512 bytes)".
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var suffix = 0;
        while (value >= 1024 && suffix < suffixes.Length - 1)
        {
            value /= 1024;
            suffix++;
        }
        return $"{value:N2} {suffixes[suffix]} ({bytes:N0} bytes)";
    }
}

public sealed class SystemSnapshotService
{
    /// <summary>
    /// Builds three dashboard cards from the runtime environment. Only the processor card's detail
    /// line is localized, through the metric.processor.detail key for the given language.
    /// </summary>
    public IReadOnlyList<DashboardMetric> GetMetrics(LocalizationService text, AppLanguage language) =>
    [
        new("Computer", Environment.MachineName, Environment.UserName),
        new("Operating System", RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString()),
        new("Logical Processors", Environment.ProcessorCount.ToString(), text.Get("metric.processor.detail", language))
    ];
}

/// <summary>
/// App-only self-update: reads the manifest, downloads the portable build into UpdatesDir, checks
/// its size and SHA-256, and hands the verified file to an elevated apply helper.
/// </summary>
public sealed class SystemCareUpdateService
{
    /// <summary>
    /// A single client is shared by all instances for manifest and download requests. When the
    /// 60-second timeout expires it throws TaskCanceledException, which ReadManifestAsync treats as
    /// a failed source.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Web defaults match manifest properties case-insensitively and use camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);
    private readonly AppPaths _paths;
    /// <summary>
    /// The updater creates its own runner instead of receiving one.
    /// </summary>
    private readonly ProcessRunner _runner = new();
    /// <summary>
    /// Sources are tried in order, and the first that yields a valid manifest wins.
    /// </summary>
    private readonly IReadOnlyList<string> _manifestUrls;

    public SystemCareUpdateService(AppPaths paths, IReadOnlyList<string>? manifestUrls = null)
    {
        _paths = paths;
        // Passing null uses the two built-in sources. An empty list makes every check fail at once
        // with UPD-MANIFEST.
        _manifestUrls = manifestUrls ?? ["https://updates.example/update/manifest.json", "https://updates.example/updates/system-care.json"];
    }

    /// <summary>
    /// Parsed as a System.Version for comparison, so it must stay in major.minor[.build[.revision]]
    /// form.
    /// </summary>
    public string CurrentVersion => "1.3.0";

    /// <summary>
    /// Throws UpdateException when no source works, and otherwise returns the manifest even when no
    /// update is offered. Version.Parse cannot fail on the manifest because ReadManifestAsync has
    /// already checked it. A manifest "1.3" counts as older than "1.3.0", because an absent build
    /// number compares below zero.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        var manifest = await ReadManifestAsync();
        // Compared as versions, so 1.10.0 is newer than 1.9.0.
        return Version.Parse(manifest.Version) > Version.Parse(CurrentVersion)
            ? new UpdateCheckResult(true, $"SystemCare {manifest.Version} is available.", manifest)
            : new UpdateCheckResult(false, $"SystemCare {CurrentVersion} is up to date.", manifest);
    }

    /// <summary>
    /// Writes to SystemCare_&lt;version&gt;.exe in UpdatesDir, replacing any earlier file of that
    /// name. The path is returned only after the byte count and SHA-256 match the manifest.
    /// </summary>
    public async Task<string> DownloadPortableAsync(DesktopUpdateManifest manifest, IProgress<string> progress)
    {
        _paths.Ensure();
        var target = Path.Combine(_paths.UpdatesDir, $"SystemCare_{manifest.Version}.exe");
        long received = 0;
        try
        {
            progress.Report($"Downloading {manifest.PortableDownloadUrl}");
            // Reading headers first lets the body stream through an 81,920-byte buffer instead of
            // being buffered whole in memory.
            using (var response = await Http.GetAsync(manifest.PortableDownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                // The file stream belongs to this block, so it is closed before the size check and
                // before the file is reopened for hashing.
                await using var file = File.Create(target);
                var buffer = new byte[81920];
                // For example, with PortableSizeBytes 1,000,000, the first 81,920-byte chunk gives
                // tenth 0 and reports nothing, and the second reaches 163,840, giving tenth 1 and
                // one report. With a size of 0, Math.Max avoids dividing by zero, but then every
                // chunk reports.
                long reportedTenth = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // Reports each tenth of the expected size, not every buffer.
                    if (received * 10 / Math.Max(manifest.PortableSizeBytes, 1) is var tenth && tenth != reportedTenth)
                    {
                        reportedTenth = tenth;
                        progress.Report($"Downloaded {received:N0} of {manifest.PortableSizeBytes:N0} bytes");
                    }
                }
            }

            // Rejects a body that is shorter or longer than expected before any hashing, including
            // a stream that ended early without an error.
            if (received != manifest.PortableSizeBytes)
            {
                throw new UpdateException("UPD-DOWNLOAD", $"The download has {received:N0} bytes, the manifest expects {manifest.PortableSizeBytes:N0}.", "Check the network connection and try again.");
            }

            progress.Report("Verifying SHA-256");
            await using (var file = File.OpenRead(target))
            {
                // Convert.ToHexString yields uppercase hex, so the comparison ignores case to
                // accept lowercase hashes in the manifest.
                var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file));
                if (!hash.Equals(manifest.PortableSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdateException("UPD-HASH", $"The download's SHA-256 {hash} does not match the manifest.", "Do not install this file. Try again later or contact the publisher.");
                }
            }

            return target;
        }
        catch (Exception exception)
        {
            // Every failure, including the size and hash checks, deletes the partial or rejected
            // file. File.Delete does nothing if the file was never created.
            File.Delete(target);
            // UpdateException keeps its own code and advice. Any other error, such as an HTTP
            // status failure or a timeout, is wrapped as UPD-DOWNLOAD with the original as inner
            // exception.
            if (exception is UpdateException)
            {
                throw;
            }

            throw new UpdateException("UPD-DOWNLOAD", "The update could not be downloaded: " + exception.Message, "Check the network connection and try again.", exception);
        }
    }

    /// <summary>
    /// The helper waits for this process ID to exit, copies the downloaded file over the running
    /// executable and starts it again, so the app must shut down after this call for the
    /// replacement to proceed. Wait-Process with SilentlyContinue carries on if the process is
    /// already gone. Only the helper's log path is returned.
    /// </summary>
    public string StartApplyHelper(string portablePath)
    {
        // If Environment.ProcessPath is null, this throws before any helper is started.
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("The running executable was not found.");
        var script = $@"$processId = {Environment.ProcessId}
$portablePath = {ProcessRunner.QuotePowerShell(portablePath)}
$executablePath = {ProcessRunner.QuotePowerShell(executable)}
Write-SystemCareLog ""Waiting for SystemCare process $processId to exit""
Wait-Process -Id $processId -ErrorAction SilentlyContinue
Write-SystemCareLog ""Replacing $executablePath""
Copy-Item -LiteralPath $portablePath -Destination $executablePath -Force
Write-SystemCareLog ""Starting $executablePath""
Start-Process -FilePath $executablePath";
        return _runner.StartElevatedPowerShellScript("SystemCare update", script, "system_care_update", _paths).LogPath;
    }

    /// <summary>
    /// A manifest counts as valid only if its version parses and both the portable URL and SHA-256
    /// are non-blank. The returned copy records which URL supplied it. Network errors, timeouts and
    /// bad JSON move on to the next URL, while any other exception propagates at once. When every
    /// source fails, the message lists one line per URL.
    /// </summary>
    private async Task<DesktopUpdateManifest> ReadManifestAsync()
    {
        var failures = new List<string>();
        foreach (var url in _manifestUrls)
        {
            try
            {
                var manifest = JsonSerializer.Deserialize<DesktopUpdateManifest>(await Http.GetStringAsync(url), ManifestJson);
                if (manifest is null || !Version.TryParse(manifest.Version, out _) || string.IsNullOrWhiteSpace(manifest.PortableDownloadUrl) || string.IsNullOrWhiteSpace(manifest.PortableSha256))
                {
                    failures.Add($"{url}: not a valid manifest (version, portable URL and SHA-256 are required).");
                    continue;
                }

                return manifest with { SourceUrl = url };
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                failures.Add($"{url}: {exception.Message}");
            }
        }

        throw new UpdateException("UPD-MANIFEST", "No valid update manifest could be read.\r\n" + string.Join("\r\n", failures), "Check the network connection and try again later.");
    }
}
