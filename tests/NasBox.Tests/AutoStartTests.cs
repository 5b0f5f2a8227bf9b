/*
 * Checks how the saved AutoStart preference is turned into a run command and written to or removed
 * from a store. An in-memory store counts writes and can ignore them. Invalid executables, invalid
 * settings values and writes that do not stick each end in an exception.
 */
using System.IO;

namespace NasDesk.Tests;

[Collection(nameof(DataFolder))]
public class AutoStartTests
{
    /// <summary>
    /// Replaces the real store. Writes counts every attempt, and Ignores drops the value so a write
    /// seems to succeed but never lands.
    /// </summary>
    private sealed class Store : IAutoStartStore
    {
        public string? Value;
        public int Writes;
        public bool Ignores;
        public string? Read() => Value;
        public void Write(string command) { Writes++; if (!Ignores) Value = command; }
        public void Remove() => Value = null;
    }

    /// <summary>
    /// A full path to an executable named NasBox.exe, the only shape CommandFor accepts in these
    /// tests.
    /// </summary>
    private static readonly string Executable = Path.GetFullPath("NasBox.exe");

    [Fact]
    public void TheRunCommandFollowsTheSavedPreference()
    {
        using var folder = new DataFolder();
        var settingsFile = Path.Combine(folder.Path, "settings.json");
        var store = new Store();
        // With no settings file the preference counts as on, and the quoted path plus --background
        // is written.
        AutoStartRegistration.SynchronizeSavedPreference(settingsFile, Executable, store);
        Assert.Equal("\"" + Executable + "\" --background", store.Value);
        AutoStartRegistration.SynchronizeSavedPreference(settingsFile, Executable, store);
        // The command already matches, so the second call writes nothing.
        Assert.Equal(1, store.Writes);
        File.WriteAllText(settingsFile, """{"AutoStart":false}""");
        AutoStartRegistration.SynchronizeSavedPreference(settingsFile, Executable, store);
        // AutoStart false removes the entry.
        Assert.Null(store.Value);
        File.WriteAllText(settingsFile, """{"AutoStart":"yes"}""");
        // A string instead of a boolean is refused as invalid data.
        Assert.Throws<InvalidDataException>(() => AutoStartRegistration.SynchronizeSavedPreference(settingsFile, Executable, store));
    }

    [Fact]
    public void AnUnfitExecutableOrAnUnconfirmedWriteIsRefused()
    {
        // A different file name, a relative path and a path under a 250-character folder are each
        // refused.
        Assert.Throws<InvalidOperationException>(() => AutoStartRegistration.CommandFor(Path.GetFullPath("Other.exe")));
        Assert.Throws<InvalidOperationException>(() => AutoStartRegistration.CommandFor("NasBox.exe"));
        Assert.Throws<InvalidOperationException>(() => AutoStartRegistration.CommandFor(Path.GetFullPath(Path.Combine(new string('x', 250), "NasBox.exe"))));
        // The store ignores the write, so the value read back doesn't match and Synchronize throws
        // IOException.
        Assert.Throws<IOException>(() => AutoStartRegistration.Synchronize(true, Executable, new Store { Ignores = true }));
    }
}
