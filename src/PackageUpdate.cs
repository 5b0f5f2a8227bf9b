namespace NasDesk;

/// <summary>An installed package whose catalog version is newer.</summary>
public sealed record PackageUpdate(string Id, string Name, string Installed, string Available);
