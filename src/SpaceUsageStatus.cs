namespace NasDesk;

/// <summary>Whether DSM's per-category space usage of a volume can be read.</summary>
public enum SpaceUsageStatus { Unavailable, Available, Calculating, Disabled }
