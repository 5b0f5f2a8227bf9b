/*
 * Looks up localized interface strings by key from an embedded resource set and fails loudly on a
 * blank key or a missing entry. The Format overloads fill placeholders in the text they look up.
 */
using System.Globalization;
using System.Resources;

namespace NasDesk;

public static class UiText
{
    private static readonly ResourceManager Resources = new("NasDesk.Resources.UiText", typeof(UiText).Assembly);

    public static string Get(string key) => Get(key, CultureInfo.CurrentUICulture);

    public static string Get(string key, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException(PreferencesText.Get("MissingTextKey"), nameof(key));
        ArgumentNullException.ThrowIfNull(culture);
        // GetString returns null when neither the culture nor its fallbacks has the key, so a
        // missing entry raises an exception instead of showing an empty label.
        return Resources.GetString(key, culture)
            ?? throw new KeyNotFoundException(PreferencesText.Format("TextNotFound", key));
    }

    /// <summary>
    /// The text comes from CurrentUICulture, but numbers and dates are formatted with
    /// CurrentCulture, and the two can differ.
    /// </summary>
    public static string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), arguments);

    public static string Format(CultureInfo culture, string key, params object[] arguments) =>
        string.Format(culture, Get(key, culture), arguments);
}
