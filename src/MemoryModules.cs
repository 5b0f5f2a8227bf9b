/*
 * Parses the memoryModules section of a status sample into an inventory and lays it out as a WPF
 * card, and defines records for disks and volumes. Read checks the whole section and returns null
 * if any check fails, so a partly invalid sample gives no inventory at all. Build then adds one
 * row per module, plus an optional line for each detail that is present. All card text comes from
 * a resource set and is formatted in the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>One installed memory module.</summary>
internal sealed record MemoryModule(
    string Id, string Slot, long Bytes, string Type, int? SpeedMts, string Manufacturer, string Model);

/// <summary>The memory modules reported in a status sample.</summary>
internal sealed record MemoryModuleInventory(DateTimeOffset ReadAt, string Source, IReadOnlyList<MemoryModule> Devices)
{
    internal static MemoryModuleInventory Read(JsonElement sample, long sampleTime)
    {
        var memory = Json.Child(sample, "memoryModules");
        if (memory.ValueKind != JsonValueKind.Object)
            return null;
        var readAt = Json.Child(memory, "readAt");
        var source = Json.Text(memory, "source");
        var devices = Json.Child(memory, "devices");
        long seconds = 0;
        // readAt must be a whole number of seconds that is not negative, not later than sampleTime
        // and within DateTimeOffset's range. The source must be one of three values, and there may
        // be at most 128 devices. A source of "unavailable" must come with an empty list, and only
        // that source may have one, so source "udev" with no devices returns null.
        if (readAt.ValueKind != JsonValueKind.Number || !readAt.TryGetInt64(out seconds) || seconds < 0 || seconds > sampleTime
            || seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds()
            || source is not ("udev" or "edac" or "unavailable")
            || devices.ValueKind != JsonValueKind.Array || devices.GetArrayLength() > 128
            || (source == "unavailable") != (devices.GetArrayLength() == 0))
            return null;

        var modules = new List<MemoryModule>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in devices.EnumerateArray())
        {
            var id = Field(row, "id");
            var bytes = Json.Child(row, "bytes");
            var speed = Json.Child(row, "speedMts");
            // A missing id, a repeated id (compared ordinally, so "A" and "a" differ) or a size
            // that is not a positive integer rejects the whole inventory, not just the row.
            if (id == null || !ids.Add(id) || bytes.ValueKind != JsonValueKind.Number || !bytes.TryGetInt64(out var size) || size <= 0)
                return null;
            // A bad speed only drops that field: 3200 is kept, while 0, 65535 or a missing or
            // non-integer value become null.
            int? speedMts = speed.ValueKind == JsonValueKind.Number && speed.TryGetInt32(out var mts) && mts > 0 && mts < 65535
                ? mts : null;
            modules.Add(new MemoryModule(id, Field(row, "slot"), size, Field(row, "type"), speedMts,
                Field(row, "manufacturer"), Field(row, "model")));
        }
        return new MemoryModuleInventory(DateTimeOffset.FromUnixTimeSeconds(seconds), source, modules);
    }

    /// <summary>
    /// Gives null unless the value is a string of 1 to 96 characters that is not all whitespace and
    /// has no control characters, so the optional fields simply stay empty.
    /// </summary>
    private static string Field(JsonElement row, string name)
    {
        var value = Json.Child(row, name);
        if (value.ValueKind != JsonValueKind.String)
            return null;
        var text = value.GetString();
        return text is { Length: > 0 and <= 96 } && !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl)
            ? text : null;
    }
}

/// <summary>Builds the memory module card.</summary>
internal static class MemoryModuleView
{
    /// <summary>
    /// Looks up the format string for the current UI culture but formats the values with the
    /// current culture. A missing key throws instead of showing blank text.
    /// </summary>
    internal static string Text(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture,
            Resources.GetString(key, CultureInfo.CurrentUICulture) ?? throw new MissingManifestResourceException(key), values);

    internal static Border Build(MemoryModuleInventory inventory)
    {
        var panel = new StackPanel();
        panel.Children.Add(Studio.Heading(Text("Title")));
        panel.Children.Add(Theme.Label(Text("ReadAt", inventory.ReadAt.LocalDateTime), 12, Theme.Muted));
        foreach (var module in inventory.Devices)
        {
            var row = new Grid { Margin = new Thickness(0, 8, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Read guarantees Id is non-null, so a module without a slot still gets a name.
            row.Children.Add(Theme.Label(module.Slot ?? module.Id, 16, Theme.Text));
            var size = Theme.Label(Display.Bytes(module.Bytes), 16, Theme.Accent);
            size.Margin = new Thickness(12, 0, 0, 0);
            // The size sits in the auto-width second column, and the name takes the remaining
            // width.
            Grid.SetColumn(size, 1);
            row.Children.Add(size);
            panel.Children.Add(row);
            if (module.Type is { } type)
                panel.Children.Add(Theme.Label(type, 13, Theme.Muted));
            if (module.SpeedMts is { } speed)
                panel.Children.Add(Theme.Label(Text("Speed", speed), 13, Theme.Muted));
            if (module.Manufacturer is { } vendor)
                panel.Children.Add(Theme.Label(Text("Vendor", vendor), 13, Theme.Muted));
            if (module.Model is { } model)
                panel.Children.Add(Theme.Label(Text("Model", model), 13, Theme.Muted));
        }
        panel.Children.Add(Theme.Label(Text("Usage"), 12, Theme.Muted));
        return Studio.Card(panel, 22);
    }

    private static readonly ResourceManager Resources =
        new("NasDesk.Resources.MemoryModules", typeof(MemoryModuleView).Assembly);
}

/// <summary>One disk.</summary>
public sealed record Disk(
    string Name, string Model, string State, string Smart, double? Temperature, double? Capacity,
    string Container = "")
{
    public JsonElement Details { get; init; }
    /// <summary>
    /// Id and Device are read again from Details on each access rather than stored.
    /// </summary>
    public string Id => Json.Text(Details, "id");
    public string Device => Json.Text(Details, "device");
}

/// <summary>One storage volume.</summary>
public sealed record Volume(string Name, string State, string Raid, double? Used, double? Total)
{
    internal string Path { get; init; } = "";
    internal string Uuid { get; init; } = "";
    /// <summary>
    /// Used 50 with Total 200 gives 25. A total that is zero, negative or not finite, or a used
    /// value outside 0 to total, gives null.
    /// </summary>
    public double? Percent => Total is { } total && double.IsFinite(total) && total > 0
                              && Used is { } used && double.IsFinite(used) && used >= 0 && used <= total
                              ? used / total * 100 : null;
}
