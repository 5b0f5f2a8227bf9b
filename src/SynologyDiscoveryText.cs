/*
 * Looks up localized SynologyDiscovery resource strings, defaulting to the current UI culture, and
 * throws naming the key when missing.
 */
using System.Globalization;
using System.Resources;

namespace NasDesk;

public static class SynologyDiscoveryText
{
    static readonly ResourceManager Resources = new("NasDesk.Resources.SynologyDiscovery", typeof(SynologyDiscoveryText).Assembly);

    public static string Get(string key, CultureInfo? culture = null)
        => Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture) ?? throw new MissingManifestResourceException(key);
}
