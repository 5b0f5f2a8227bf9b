using System.Globalization;
using System.Resources;

namespace NasDesk;

/// <summary>The texts of the share, group and membership windows (resources NasDesk.Resources.ShareManagement).</summary>
public static class ShareManagementText
{
    private static readonly ResourceManager Resources =
        new("NasDesk.Resources.ShareManagement", typeof(ShareManagementText).Assembly);

    /// <summary>
    /// A missing key throws instead of returning null. A null culture means the current UI culture.
    /// </summary>
    public static string Get(string key, CultureInfo? culture = null) =>
        Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture)
            ?? throw new MissingManifestResourceException(key);

    /// <summary>
    /// The text comes from the UI culture, but numbers and dates in the arguments follow
    /// CurrentCulture.
    /// </summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
