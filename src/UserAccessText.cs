/*
 * Looks up localized text for the user-access screens in the embedded UserAccess resources. A
 * missing key throws instead of showing blank text, and Format fills placeholders using the
 * current culture.
 */
using System.Globalization;
using System.Resources;

namespace NasDesk;

internal static class UserAccessText
{
    private static readonly ResourceManager Strings =
        new("NasDesk.Resources.UserAccess", typeof(UserAccessText).Assembly);

    internal static string Get(string key) => Strings.GetString(key, CultureInfo.CurrentUICulture)
        ?? throw new MissingManifestResourceException(key);

    internal static string Format(string key, params object[] values)
        => string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
