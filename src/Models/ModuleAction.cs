/*
 * Immutable records that describe a runnable module action, the outcome of starting it, and the
 * progress updates reported while it runs.
 */
namespace GardeLia.SystemCare.Models
{
    public sealed record ModuleAction(
        string Id,
        string Title,
        string Description,
        string Area,
        bool RequiresAdmin,
        string Status = "Ready",
        string RunLabel = "Run");

    /// <summary>
    /// With the defaults, a result reports success without a started process, so no process or log
    /// fields are set.
    /// </summary>
    public sealed record SystemActionResult(
        string Title,
        string Message,
        string Detail,
        bool Started = false,
        bool Success = true,
        string? ProcessName = null,
        int? ProcessId = null,
        string? LogPath = null);

    public sealed record RunActivityUpdate(
        string State,
        string Message,
        string? ProcessName = null,
        int? ProcessId = null,
        string? LogPath = null,
        string? OutputLine = null);
}
