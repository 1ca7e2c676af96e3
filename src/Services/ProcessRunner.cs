/*
 * Starts external programs with hidden windows and reports their progress as RunActivityUpdate
 * values. Unelevated runs capture stdout and stderr into one buffer while forwarding each line as
 * progress, and are awaited until exit to return the code and captured text. Elevated runs go
 * through the shell's "runas" verb, so only the exit code comes back. Batch files run through the
 * command interpreter, while elevated PowerShell scripts are written to disk and launched without
 * waiting, leaving a log file to follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GardeLia.SystemCare.Models;

namespace GardeLia.SystemCare.Services;

public sealed class ProcessRunner
{
    public async Task<ProcessRunResult> RunHiddenAsync(
        string fileName,
        string arguments,
        string workingDirectory,
        bool elevated = false,
        IProgress<RunActivityUpdate>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Sent before the process exists, so it carries no process id.
        progress?.Report(new RunActivityUpdate("Starting", $"Starting {fileName}", null, null, null, null));

        var output = new System.Text.StringBuilder();
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = elevated,
            Verb = elevated ? "runas" : string.Empty
        };

        // Stream redirection requires UseShellExecute to be false, and the "runas" verb requires
        // it to be true, so only unelevated runs can capture output.
        if (!elevated)
        {
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            startInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start process.");
        // Path.GetFileName shortens the display name, e.g. C:\Windows\System32\cmd.exe becomes
        // cmd.exe.
        progress?.Report(new RunActivityUpdate("Running", $"{Path.GetFileName(fileName)} started.", Path.GetFileName(fileName), process.Id, null, null));

        if (elevated)
        {
            await process.WaitForExitAsync(cancellationToken);
            // Any nonzero exit code, such as 1, is reported as "Warning" rather than "Complete".
            progress?.Report(new RunActivityUpdate(process.ExitCode == 0 ? "Complete" : "Warning", $"{Path.GetFileName(fileName)} exited with code {process.ExitCode}.", Path.GetFileName(fileName), process.Id, null, null));
            return new ProcessRunResult(process.ExitCode, string.Empty, Path.GetFileName(fileName), process.Id);
        }

        // Handlers run on thread-pool threads, the two streams' at the same time, so each append
        // locks the one buffer that stdout and stderr lines share in arrival order.
        process.OutputDataReceived += (_, args) =>
        {
            // A null Data value marks the end of that stream rather than an empty line.
            if (args.Data is null)
            {
                return;
            }

            lock (output) output.AppendLine(args.Data);
            progress?.Report(new RunActivityUpdate("Running", args.Data, Path.GetFileName(fileName), process.Id, null, args.Data));
        };
        process.ErrorDataReceived += (_, args) =>
        {
            if (args.Data is null)
            {
                return;
            }

            lock (output) output.AppendLine(args.Data);
            progress?.Report(new RunActivityUpdate("Running", args.Data, Path.GetFileName(fileName), process.Id, null, args.Data));
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync(cancellationToken);
        // The parameterless WaitForExit waits for the asynchronous stdout and stderr reads to
        // reach end of stream, so the buffer is complete before it is read.
        process.WaitForExit();
        progress?.Report(new RunActivityUpdate(process.ExitCode == 0 ? "Complete" : "Warning", $"{Path.GetFileName(fileName)} exited with code {process.ExitCode}.", Path.GetFileName(fileName), process.Id, null, null));
        // Trim drops the newline left by the last AppendLine along with any surrounding blank
        // lines.
        return new ProcessRunResult(process.ExitCode, output.ToString().Trim(), Path.GetFileName(fileName), process.Id);
    }

    public Task<ProcessRunResult> RunBatchHiddenAsync(
        string batchPath,
        string workingDirectory,
        bool elevated = false,
        IProgress<RunActivityUpdate>? progress = null)
    {
        var cmdPath = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
        // For C:\x\a.bat the arguments become /c set "GARDELIA_NO_PAUSE=1" && "C:\x\a.bat", so the
        // variable is set in the same cmd session before the batch runs. No cancellation token is
        // passed on.
        var wrapped = "/c set \"GARDELIA_NO_PAUSE=1\" && " + QuoteCmd(batchPath);
        return RunHiddenAsync(cmdPath, wrapped, workingDirectory, elevated, progress);
    }

    public void OpenPath(string path)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal
        };
        Process.Start(startInfo);
    }

    public ElevatedProcessInfo StartElevatedPowerShellScript(
        string title,
        string scriptBody,
        string logName,
        AppPaths paths,
        IProgress<RunActivityUpdate>? progress = null)
    {
        paths.Ensure();

        var scriptPath = Path.Combine(paths.UpdatesDir, logName + ".ps1");
        var logPath = paths.NewLogPath(logName);
        // The $$ raw string leaves single braces as literal PowerShell braces and interpolates
        // only doubled ones. Each log line is timestamped and written both to the log file and to
        // output, and scriptBody is inserted verbatim between the start and completion lines.
        var content = $$"""
        $ErrorActionPreference = "Continue"
        $logPath = {{QuotePowerShell(logPath)}}
        function Write-SystemCareLog([string]$Message) {
            $line = "[{0}] {1}" -f (Get-Date -Format "yyyy-MM-dd HH:mm:ss"), $Message
            $line | Tee-Object -FilePath $logPath -Append
        }
        Write-SystemCareLog {{QuotePowerShell(title + " started")}}
        {{scriptBody}}
        Write-SystemCareLog {{QuotePowerShell(title + " complete")}}
        """;
        // UTF8Encoding(false) writes the script without a byte order mark.
        File.WriteAllText(scriptPath, content, new System.Text.UTF8Encoding(false));

        var powershellPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        var arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + QuoteCmd(scriptPath);
        // The process is launched and not awaited, so the method returns while the script may
        // still be running. With shell execution, Start can return null, and that case is reported
        // as only requested.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = powershellPath,
            Arguments = arguments,
            WorkingDirectory = paths.AppRoot,
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
        progress?.Report(new RunActivityUpdate("Elevated", process is null ? title + " helper was requested through UAC." : title + " helper started through UAC.", "powershell.exe", process?.Id, logPath, null));
        return new ElevatedProcessInfo(logPath, scriptPath, process?.Id);
    }

    /// <summary>
    /// Wraps in double quotes and backslash-escapes inner ones, e.g. a"b becomes "a\"b".
    /// </summary>
    public static string QuoteCmd(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
    /// <summary>
    /// Produces a single-quoted PowerShell literal, so $ is not expanded and O'Brien becomes
    /// 'O''Brien'.
    /// </summary>
    public static string QuotePowerShell(string value) => "'" + value.Replace("'", "''") + "'";
}

/// <summary>
/// Output is empty for elevated runs, since their streams are not captured.
/// </summary>
public sealed record ProcessRunResult(int ExitCode, string Output, string ProcessName, int? ProcessId);
/// <summary>
/// ProcessId is null when Start returned no process object.
/// </summary>
public sealed record ElevatedProcessInfo(string LogPath, string ScriptPath, int? ProcessId);
