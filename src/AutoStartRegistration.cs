/*
 * Decides at runtime which UI language the app uses, and keeps the per-user Windows Run entry for
 * starting the app in step with the saved AutoStart setting. AppLanguage.Apply maps a stored
 * choice to "da" or "en" and sets it as the UI culture for this thread and for new threads.
 * AutoStartRegistration reads AutoStart from the settings JSON, builds the quoted launch command
 * and passes both to Synchronize, which edits the store only when it differs and then reads it
 * back to confirm. Installer and launch entry points turn configuration failures into a status
 * code or a message.
 */
namespace NasDesk
{
internal static class AppLanguage
{
  internal const string FollowWindows = "system";

  // "da" and "en" are the editions there are today. Unknown values are treated as Windows,
  // so a language code saved by a later version cannot keep the app closed.
  internal static void Apply(
    string choice,
    System.Globalization.CultureInfo windowsDisplayCulture = null
  )
  {
    // A caller-supplied culture replaces the current UI culture, so the Windows fallback can be
    // driven from outside. Example: choice "system" with Windows in "da-DK" gives "da", and with
    // "de-DE" gives "en".
    System.Globalization.CultureInfo windows = windowsDisplayCulture ?? System.Globalization.CultureInfo.CurrentUICulture;
    string effective;
    switch (choice)
    {
    case "da":
    case "en":
      effective = choice;
      break;
    default:
      effective = windows.TwoLetterISOLanguageName == "da" ? "da" : "en";
      break;
    }
    System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.GetCultureInfo(effective);
    // Both are set: the default covers threads started later, and CurrentUICulture covers the
    // thread already running.
    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    System.Globalization.CultureInfo.CurrentUICulture = culture;
  }
}
public sealed class WindowsAutoStartStore : IAutoStartStore
{
  /// <summary>
  /// Per-user Run key; every member reads and writes the "NasDesk" value under it.
  /// </summary>
  const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
  public string Read()
  {
    // Environment names are not expanded, so Synchronize compares the text exactly as stored. A
    // value that is not a string reads as null, the same as no entry.
    using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath))
      return run == null
        ? null
        : run.GetValue(
            "NasDesk",
            null,
            Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames
          ) as string;
  }
  public void Write(string command)
  {
    // CreateSubKey opens the key or creates it if it is missing, so Write works on a profile that
    // has no Run key yet.
    using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath))
      run.SetValue("NasDesk", command, Microsoft.Win32.RegistryValueKind.String);
  }
  public void Remove()
  {
    // A missing key or a missing value does nothing, because DeleteValue is told not to throw, so
    // removing an entry twice does no harm.
    using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, true))
    {
      if (run == null)
        return;
      run.DeleteValue("NasDesk", false);
    }
  }
}
public static class AutoStartRegistration
{
  /// <summary>
  /// Any non-empty NASDESK_DATA_DIR counts as isolated; Apply refuses to touch the Run entry then,
  /// and ReconcileAtLaunch skips the work.
  /// </summary>
  public static bool IsIsolated =>
    !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("NASDESK_DATA_DIR"));

  public static bool ReadPreference(string settingsFile)
  {
    string text;
    // A missing file or folder falls back to the Settings default; any other read error
    // propagates.
    try { text = System.IO.File.ReadAllText(settingsFile); }
    catch (System.IO.FileNotFoundException)
    {
      return new Settings().AutoStart;
    }
    catch (System.IO.DirectoryNotFoundException)
    {
      return new Settings().AutoStart;
    }
    // Malformed JSON throws JsonException here, which IsConfigurationError treats as a
    // configuration error.
    using (System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(text))
    {
      if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
        throw new System.IO.InvalidDataException(PreferencesText.Get("InvalidFile"));
      System.Text.Json.JsonElement value;
      // The property name is matched exactly; when it is absent the default is used, but a value
      // that is not a boolean, such as "yes" or 1, is rejected rather than guessed.
      if (!document.RootElement.TryGetProperty("AutoStart", out value))
        return new Settings().AutoStart;
      if (
        value.ValueKind != System.Text.Json.JsonValueKind.True
        && value.ValueKind != System.Text.Json.JsonValueKind.False
      )
        throw new System.IO.InvalidDataException(PreferencesText.Get("InvalidAutoStart"));
      return value.GetBoolean();
    }
  }

  public static string CommandFor(string executable)
  {
    // The path must be absolute, end in one of the three accepted file names, and contain no quote
    // or line break, since the path is wrapped in quotes and a quote inside it would end that span
    // early.
    if (
      string.IsNullOrWhiteSpace(executable)
      || !System.IO.Path.IsPathFullyQualified(executable)
      || (
        !string.Equals(
          System.IO.Path.GetFileName(executable),
          ProductInfo.ExecutableName,
          System.StringComparison.OrdinalIgnoreCase
        )
        && !string.Equals(
          System.IO.Path.GetFileName(executable),
          "NorlevelDesk.exe",
          System.StringComparison.OrdinalIgnoreCase
        )
        && !string.Equals(
          System.IO.Path.GetFileName(executable),
          "NasDesk.exe",
          System.StringComparison.OrdinalIgnoreCase
        )
      )
      || executable.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0
    )
      throw new System.InvalidOperationException(
        PreferencesText.Get("InvalidExecutable")
      );

    // Example: C:\Apps\NasDesk.exe becomes "C:\Apps\NasDesk.exe" --background, 34 characters.
    // Anything over 260 is rejected.
    string command = "\"" + executable + "\" --background";
    if (command.Length > 260)
      throw new System.InvalidOperationException(PreferencesText.Get("StartupPathLong"));
    return command;
  }

  public static void Synchronize(
    bool enabled,
    string executable,
    IAutoStartStore store
  )
  {
    // A null expected value means the entry should be absent. It also makes the first check match
    // a store that already has no entry.
    string expected = enabled ? CommandFor(executable) : null;
    // When the store already holds exactly the expected command, nothing is written.
    if (string.Equals(store.Read(), expected, System.StringComparison.Ordinal))
      return;
    if (expected == null)
      store.Remove();
    else
      store.Write(expected);
    // The store is read back, so a write that did not take effect raises an error instead of
    // passing silently.
    if (!string.Equals(store.Read(), expected, System.StringComparison.Ordinal))
      throw new System.IO.IOException(PreferencesText.Get("StartupUnconfirmed"));
  }

  public static void Apply(bool enabled)
  {
    if (IsIsolated)
      throw new System.InvalidOperationException(
        PreferencesText.Get("StartupIsolated")
      );
    // Uses the path of the running process, so CommandFor rejects a host whose file name is not
    // one of the accepted names.
    Synchronize(enabled, System.Environment.ProcessPath, new WindowsAutoStartStore());
  }

  public static void ApplySavedPreference()
  {
    Apply(ReadPreference(System.IO.Path.Combine(Settings.Folder, "settings.json")));
  }

  public static void SynchronizeSavedPreference(
    string settingsFile,
    string executable,
    IAutoStartStore store
  )
  {
    Synchronize(ReadPreference(settingsFile), executable, store);
  }

  public static int ConfigureForInstaller()
  {
    // Returns 0 on success and 1 on any configuration error, including the isolated-mode refusal.
    // Any other exception propagates.
    try { ApplySavedPreference(); return 0; }
    catch (System.Exception error) when (IsConfigurationError(error)) { return 1; }
  }

  public static string ReconcileAtLaunch(bool background)
  {
    // An empty string means there is nothing to show. Background launches and isolated runs never
    // touch the Run entry.
    if (background || IsIsolated)
      return "";
    try { ApplySavedPreference(); return ""; }
    catch (System.Exception error) when (IsConfigurationError(error))
    { return PreferencesText.Get("StartupRegistration"); }
  }

  /// <summary>
  /// Decides which exceptions the entry points turn into a status code or a message; every other
  /// exception propagates.
  /// </summary>
  static bool IsConfigurationError(System.Exception e) =>
    e is System.IO.IOException
    || e is System.IO.InvalidDataException
    || e is System.UnauthorizedAccessException
    || e is System.Security.SecurityException
    || e is System.Text.Json.JsonException
    || e is System.InvalidOperationException
    || e is System.ArgumentException;
}
}
