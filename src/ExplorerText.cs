using System.Globalization;
using System.Resources;

namespace NasDesk;

/// <summary>The file browser's texts (resources NasDesk.Resources.Explorer).</summary>
public static class ExplorerText
{
    private static readonly ResourceManager Resources = new("NasDesk.Resources.Explorer", typeof(ExplorerText).Assembly);
    /// <summary>
    /// A missing key throws, naming the key; Format fills placeholders with CurrentCulture, not the
    /// UI culture.
    /// </summary>
    public static string Get(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException(key);
    public static string Format(string key, params object?[] values) => string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
