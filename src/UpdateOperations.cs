/*
 * Defines records that carry update state and plans, plus an exception for a rejected
 * installation.
 */
namespace NasDesk;

public sealed record PendingUpdate(string Address, string Kind, string Id, string Version, DateTime Started);
public sealed record DsmUpdatePlan(string Version, string PatchIdentity, string Notice);
public sealed record PackageUpdatePlan(string State, string? DownloadUrl, string? Checksum, string? FileSize, string? InstalledPath);
public sealed record PackageInstallationPlan(string FilePath, string VolumePath);

/// <summary>
/// Error code 105 maps to a permissions hint, an expired session to a sign-in hint, and anything
/// else to a package-status hint. The DSM error is kept as the inner exception.
/// </summary>
public sealed class InstallationRejectedException(DsmException error) : Exception(
    DesktopText.Format("Updates.InstallationRejected", error.Code, error.Code == 105
        ? DesktopText.Get("Updates.InsufficientPermissions")
        : error.SessionExpired ? DesktopText.Get("Updates.SignInAgain") : DesktopText.Get("Updates.CheckPackageStatus")), error);
