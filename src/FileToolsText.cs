/*
 * Looks up localized file tool strings from the FileTools resources and throws with the key when
 * one is missing.
 */
using System.Globalization;
using System.Resources;

namespace NasDesk;

public static class FileToolsText
{
    private static readonly ResourceManager Resources = new("NasDesk.Resources.FileTools", typeof(FileToolsText).Assembly);
    /// <summary>
    /// Defaults to the current UI culture.
    /// </summary>
    public static string Get(string key, CultureInfo? culture = null) => Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException(key);
    public static string Format(string key, params object?[] values) => string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
