namespace NasDesk;

/// <summary>An installed package; Available is the newer catalog version or "", Compared whether the versions could be compared.</summary>
public sealed record InstalledPackage(string Id, string Name, string Version, string State, string Available, bool Compared);
