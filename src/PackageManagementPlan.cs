/*
 * Package records, a plan pairing one package with volume strings, and a keyed exception.
 */
namespace NasDesk;

public sealed record PackageManagementItem(string Id, string Name, string Version, bool Installed);

public sealed record PackageManagementPlan(PackageManagementItem Item, string[] Volumes);

/// <summary>
/// The message is looked up from the key once, when the exception is constructed.
/// </summary>
public sealed class PackageManagementException(string key) : Exception(PackageManagementText.Get(key, null));
