/*
 * Looks up monitoring strings by key in the current UI culture, throwing when a key is missing,
 * and fills any placeholders using the current culture.
 */
using System.Globalization;
using System.Resources;

namespace NasDesk;

/// <summary>Localized texts for monitoring states and alerts.</summary>
internal static class MonitoringText
{
    private static readonly ResourceManager Resources =
        new("NasDesk.Resources.Monitoring", typeof(MonitoringText).Assembly);

    public static string Get(string key) =>
        Resources.GetString(key, CultureInfo.CurrentUICulture) ??
        throw new MissingManifestResourceException(key);

    public static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
