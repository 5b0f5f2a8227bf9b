using System.Globalization;
using System.Resources;

namespace NasDesk;

/// <summary>Volume identity, capacity and the time the values were read.</summary>
internal sealed record SpaceVolume(string Id, string Path, string Identity, long? Used, long? Total, DateTimeOffset Time)
{
    internal long? Free => Total is null || Used is null ? null : Total - Used;
    internal string FileSystem { get; init; } = "";
}

/// <summary>Directory space snapshot.</summary>
internal sealed record SpaceUsage(string Key, long? Bytes);

/// <summary>Complete overview of usage categories and shares.</summary>
internal sealed record SpaceDiagnosis(SpaceUsage[] Usage, ManagedShare[] Shares, bool SharesKnown, SpaceUsageStatus Status = SpaceUsageStatus.Unavailable);

internal static class SpaceDiagnosisText
{
    private static readonly ResourceManager Strings = new("NasDesk.Resources.SpaceDiagnosis", typeof(SpaceDiagnosisText).Assembly);

    internal static string Get(string key) => Strings.GetString(key, CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException(key);

    /// <summary>Localized text for a usage category key.</summary>
    internal static string Category(string key) => Get("Usage." + key);

    internal static string Format(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
