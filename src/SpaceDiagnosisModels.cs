namespace NasDesk;

/// <summary>Volume identity, capacity and the time the values were read.</summary>
internal sealed record SpaceVolume(string Id, string Path, string Identity, long? Used, long? Total, DateTimeOffset Time)
{
    /// <summary>
    /// Known only when both values are known; for example, total 1000 and used 400 give 600.
    /// </summary>
    internal long? Free => Total is null || Used is null ? null : Total - Used;
    /// <summary>
    /// Empty when the reply gives no filesystem type; callers treat empty like btrfs.
    /// </summary>
    internal string FileSystem { get; init; } = "";
}

/// <summary>One usage category: its resource key and the bytes it takes.</summary>
internal sealed record SpaceUsage(string Key, long? Bytes);

/// <summary>Complete overview of usage categories and shares.</summary>
internal sealed record SpaceDiagnosis(SpaceUsage[] Usage, ManagedShare[] Shares, bool SharesKnown, SpaceUsageStatus Status = SpaceUsageStatus.Unavailable);
