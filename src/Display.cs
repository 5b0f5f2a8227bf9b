/*
 * Turns nullable DSM readings and status words into display text, and finds problems that are new
 * since the previous reading. AlertTracker.Evaluate walks a snapshot's disks, volumes and pools,
 * uses Display.Healthy to flag states, compares readings with Settings thresholds, and keys each
 * problem by kind and name. The keys seen last time are held in a set, so a problem is returned
 * once when it appears, and again only after a reading with storage data no longer contains it.
 */
using System.Globalization;
using System.Text.Json;

namespace NasDesk;
/// <summary>Formats raw DSM values so the interface need not know their units.</summary>
public static class Display
{
    public static string Percent(double? number) => number is null
        ? "—" : number.Value.ToString("0.#", CultureInfo.CurrentCulture) + " %";

    public static string Temperature(double? number) => number is null
        ? "—" : number.Value.ToString("0", CultureInfo.CurrentCulture) + " °C";

    public static string Bytes(double? bytes)
    {
        // Null and negative sizes both show a dash, so the loop below only sees values of zero or
        // more.
        if (bytes is null or < 0) return "—";
        double value = bytes.Value;
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB"];
        int unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit is PiB: 1536 gives 1.5 KiB,
        // and anything past PiB stays in PiB with a larger number.
        while (value >= 1024 && unit < units.Length - 1) { unit++; value /= 1024; }
        return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    /// <summary>A percentage DSM reported, or null when it is missing or outside 0–100.</summary>
    public static double? ValidPercent(double? number) => number is >= 0 and <= 100 ? number : null;

    /// <summary>
    /// Matching ignores case, and "initialized" counts as healthy, so an initialized disk, volume
    /// or pool raises no alert.
    /// </summary>
    public static bool Healthy(string value) => value.ToLowerInvariant() is
        "normal" or "healthy" or "good" or "initialized";

    /// <summary>Native status vocabularies translated at the presentation boundary.</summary>
    public static string State(string value) => value.ToLowerInvariant() switch
    {
        "normal" or "healthy" or "good" => MonitoringText.Get("Normal"),
        "initialized" => MonitoringText.Get("Initialized"),
        "degraded" => MonitoringText.Get("Degraded"),
        "crashed" => MonitoringText.Get("Failed"),
        "repairing" => MonitoringText.Get("Repairing"),
        "rebuilding" => MonitoringText.Get("Rebuilding"),
        "not_initialized" => MonitoringText.Get("Uninitialized"),
        "" => MonitoringText.Get("NotProvided"),
        _ => value
    };
}

/// <summary>
/// Problems that have newly appeared compared with earlier readings.</summary>
public sealed class AlertTracker
{
    /// <summary>
    /// Holds keys such as "disk:name" from the last reading, and Evaluate either replaces or
    /// extends them.
    /// </summary>
    private HashSet<string> previous = [];

    /// <summary>The first new problem, most urgent kinds first, for the alert balloon.</summary>
    public string? MostImportant { get; private set; }

    /// <summary>Returns the problems that were not present in the previous reading.</summary>
    public string[] Evaluate(Snapshot snapshot, Settings settings)
    {
        Dictionary<string, string> present = [];
        foreach (Disk disk in snapshot.Disks)
        {
            if (disk.State.Length > 0 && !Display.Healthy(disk.State))
                present[$"disk:{disk.Name}"] = disk.Name + ": " + Display.State(disk.State);
            if (disk.Smart.Length > 0 && !Display.Healthy(disk.Smart))
                present[$"smart:{disk.Name}"] = disk.Name + ": S.M.A.R.T. " + Display.State(disk.Smart);
            // A reading equal to the threshold already alerts: with a warning of 50, a disk at 50
            // °C is reported.
            if (disk.Temperature is { } celsius && celsius >= settings.DiskTemperatureWarning)
                present[$"heat:{disk.Name}"] = disk.Name + ": " + Display.Temperature(disk.Temperature);
        }
        foreach (Volume volume in snapshot.Volumes)
        {
            if (volume.State.Length > 0 && !Display.Healthy(volume.State))
                present[$"volume:{volume.Name}"] = volume.Name + ": " + Display.State(volume.State);
            if (volume.Percent is { } percent && percent >= settings.SpaceWarning)
                present[$"space:{volume.Name}"] = MonitoringText.Format("SpaceAlert",
                    volume.Name, Display.Percent(volume.Percent));
        }
        foreach (Pool pool in snapshot.Pools)
            if (pool.State.Length > 0 && !Display.Healthy(pool.State))
                present[$"pool:{pool.Name}"] = MonitoringText.Format("PoolAlert",
                    pool.Name, Display.State(pool.State));

        // Heat problems rank 1, space problems 2 and every other kind 0. If the new problems are
        // one "space:" key and one "heat:" key and there is no state fault, the heat text is
        // chosen. The result is null when nothing is new.
        MostImportant = present.Where(pair => !previous.Contains(pair.Key)).OrderBy(pair => pair.Key.StartsWith("heat:", StringComparison.Ordinal) ? 1
            : pair.Key.StartsWith("space:", StringComparison.Ordinal) ? 2 : 0).Select(pair => pair.Value).FirstOrDefault();
        string[] appeared = [.. present.Where(x => !previous.Contains(x.Key)).Select(x => x.Value)];
        // Without storage data, the old keys are kept and the present ones are merged in, so
        // problems missing from that reading are not announced again as new later.
        if (snapshot.Storage.ValueKind == JsonValueKind.Undefined) previous.UnionWith(present.Keys);
        else previous = [.. present.Keys];
        return appeared;
    }

    public void Reset() { previous.Clear(); MostImportant = null; }
}
