using System.Text.Json;

namespace NasDesk;

/// <summary>The deferred readings: DSM and package updates and the services.</summary>
public sealed record ExtrasSnapshot(DateTime Checked, bool? DsmAvailable, string DsmVersion, string DsmError,
    PackageUpdate[] Packages, int InstalledPackages, int ComparedPackages, string PackageError, ServiceState[] Services)
{
    public JsonElement? DsmUpdate { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers never meet null when an initializer leaves it out.
    /// </summary>
    public InstalledPackage[] AllPackages { get; init; } = [];
}
