/*
 * Reads preference strings from an embedded resource set in the current UI culture, throwing when
 * a key is missing, and formats them using the current culture.
 */
using System.Globalization;
using System.Resources;

namespace NasDesk;

internal static class PreferencesText
{
 static readonly ResourceManager Resources=new(
  "NasDesk.Resources.Preferences",typeof(PreferencesText).Assembly);

 internal static string Get(string key)=>
  Resources.GetString(key,CultureInfo.CurrentUICulture)
  ?? throw new MissingManifestResourceException(key);

 internal static string Format(string key,params object[] values)=>
  string.Format(CultureInfo.CurrentCulture,Get(key),values);
}
