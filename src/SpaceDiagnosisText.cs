using System.Globalization;
using System.Resources;

namespace NasDesk;

/// <summary>The space diagnosis texts (NasDesk.Resources.SpaceDiagnosis).</summary>
internal static class SpaceDiagnosisText
{
    private static readonly ResourceManager Strings = new("NasDesk.Resources.SpaceDiagnosis", typeof(SpaceDiagnosisText).Assembly);

    /// <summary>
    /// A missing resource throws with the key as its message instead of showing empty text.
    /// </summary>
    internal static string Get(string key) => Strings.GetString(key, CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException(key);

    /// <summary>Localized text for a usage category key.</summary>
    internal static string Category(string key) => Get("Usage." + key);

    /// <summary>
    /// Values are formatted with the current culture; the text itself is looked up with the UI
    /// culture.
    /// </summary>
    internal static string Format(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
