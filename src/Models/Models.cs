/*
 * Immutable records carrying dashboard figures and desktop update data; an UpdateCheckResult pairs
 * an availability flag and message with a manifest that may be null.
 */
namespace GardeLia.SystemCare.Models;

public sealed record DashboardMetric(string Label, string Value, string Detail);

public sealed record DesktopUpdateManifest(
    string SourceUrl,
    string Version,
    string FileVersion,
    string Channel,
    string InstallerDownloadUrl,
    string PortableDownloadUrl,
    long PortableSizeBytes,
    string PortableSha256,
    string Publisher,
    string Signature,
    string MinimumWindows,
    string ReleaseDate,
    string Notes);

public sealed record UpdateCheckResult(
    bool IsAvailable,
    string Message,
    DesktopUpdateManifest? Manifest);
