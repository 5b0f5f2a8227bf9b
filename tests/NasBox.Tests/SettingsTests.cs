/*
 * Saves and loads Settings through settings.json in a temporary DataFolder. The tests check a full
 * round trip, clamping of out-of-range fields, the handling of the old DisplayLanguage key, and
 * the defaults given for an unreadable file. DataFolder points NASDESK_DATA_DIR at a new temporary
 * directory for one test and removes both the variable and the directory on Dispose.
 */
using System.IO;

namespace NasDesk.Tests;

// Settings.Folder follows NASDESK_DATA_DIR, which is process-wide: these tests run one at a time.
[Collection(nameof(DataFolder))]
public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackAndOutOfRangeValuesAreClamped()
    {
        using var folder = new DataFolder();
        var saved = new Settings { Address = "https://nas.local:5001/", User = "admin", Fingerprint = new string('a', 64),
            Interval = 60, Appearance = AppearanceMode.Dark, DisplayLanguage = "da", Locked = true };
        saved.Save();
        var loaded = Settings.Load();
        Assert.Equal(("https://nas.local:5001/", "admin", 60, AppearanceMode.Dark, "da", true),
            (loaded.Address, loaded.User, loaded.Interval, loaded.Appearance, loaded.DisplayLanguage, loaded.Locked));

        // The hand-written file overrides the settings saved above, so everything read next comes
        // from it alone.
        File.WriteAllText(Path.Combine(folder.Path, "settings.json"),
            """{"Interval":1,"SpaceWarning":120,"DiskTemperatureWarning":5,"Appearance":9,"DisplayLanguageMode":"fr","Address":"http://nas.local"}""");
        loaded = Settings.Load();
        // Interval 1 is raised to 10, SpaceWarning 120 is lowered to 99, and
        // DiskTemperatureWarning 5 is raised to 30. Appearance 9 becomes System, "fr" becomes
        // "system", and the plain-http address is dropped to "".
        Assert.Equal((10, 99, 30, AppearanceMode.System, "system", ""),
            (loaded.Interval, loaded.SpaceWarning, loaded.DiskTemperatureWarning, loaded.Appearance, loaded.DisplayLanguage, loaded.Address));
    }

    [Fact]
    public void AnOldLanguageKeyKeepsEnglishButNotDanishAndABrokenFileGivesDefaults()
    {
        using var folder = new DataFolder();
        File.WriteAllText(Path.Combine(folder.Path, "settings.json"), """{"DisplayLanguage":"en"}""");
        // Under the old DisplayLanguage key, "en" is kept as English.
        Assert.Equal("en", Settings.Load().DisplayLanguage);
        File.WriteAllText(Path.Combine(folder.Path, "settings.json"), """{"DisplayLanguage":"da"}""");
        // Under the old key, "da" is not carried over and becomes "system".
        Assert.Equal("system", Settings.Load().DisplayLanguage);
        File.WriteAllText(Path.Combine(folder.Path, "settings.json"), "{ not json");
        // Unparsable JSON gives default settings, and 15 is the default interval.
        Assert.Equal(15, Settings.Load().Interval);
    }
}

/// <summary>A fresh NASDESK_DATA_DIR for one test.</summary>
[CollectionDefinition(nameof(DataFolder), DisableParallelization = true)]
public sealed class DataFolder : IDisposable
{
    /// <summary>
    /// The directory is created when a DataFolder is constructed, so each test gets its own empty
    /// folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("nasbox-test-").FullName;

    public DataFolder() => Environment.SetEnvironmentVariable("NASDESK_DATA_DIR", Path);

    public void Dispose()
    {
        // The variable is cleared before the folder is deleted, so Settings.Folder no longer
        // points at a directory that is about to disappear.
        Environment.SetEnvironmentVariable("NASDESK_DATA_DIR", null);
        Directory.Delete(Path, true);
    }
}
