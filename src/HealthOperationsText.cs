using System.Globalization;
using System.Resources;

namespace NasDesk;

/// <summary>Localized messages for Health dialogs and resource actions.</summary>
public static class HealthOperationsText
{
    /// <summary>
    /// The base name must match the embedded resource name.
    /// </summary>
    static readonly ResourceManager Resources = new("NasDesk.Resources.HealthOperations", typeof(HealthOperationsText).Assembly);

    /// <summary>Message selected by Windows language unless an explicit culture is supplied.</summary>
    public static string Get(string key, CultureInfo? culture = null) =>
        Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture) ?? throw new MissingManifestResourceException(key);

    /// <summary>Culture-aware message with the given values inserted.</summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
