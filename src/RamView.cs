/*
 * Builds the WPF memory page from one monitoring snapshot and a percent history. It returns a
 * panel with only a muted message when memory is hidden or no snapshot exists yet. Otherwise it
 * adds a summary card with the current percent, a status line, a labelled trace with the sample
 * range, and the sampling interval. A second card lists byte amounts only for values present, and
 * a memory module view is appended only for fresh, ready package readings that contain devices.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

internal static class RamView
{
    internal static UIElement Build(Snapshot snapshot, IReadOnlyList<double?> history, Settings settings, bool stale, TelemetryFileStatus? packageStatus = null)
    {
        var page = new StackPanel{MaxWidth=1280};
        if(!settings.ShowMemory)
        {page.Children.Add(Theme.Label(MonitoringText.Get("RamHidden"),14,Theme.Muted));return page;}
        if(snapshot is null)
        {page.Children.Add(Theme.Label(MonitoringText.Get("RamWaiting"),14,Theme.Muted));return page;}

        var summary = new StackPanel();
        // The stale key takes precedence over missing memory, so stale with Memory null still
        // shows "RamStale".
        var status = stale ? "RamStale" : snapshot.Memory is null ? "RamMissing" : "RamSample";
        // A package reading's Unix-second timestamp, converted to local time, is preferred over
        // the snapshot's own time.
        var observed = snapshot.PackageReading is { } reading ? DateTimeOffset.FromUnixTimeSeconds(reading.Time).LocalDateTime : snapshot.Time;
        summary.Children.Add(Theme.Label(MonitoringText.Get("RamUsage"),14,Theme.Muted));
        summary.Children.Add(Theme.Label(Display.Percent(snapshot.Memory),34));
        // The warning colour is used whenever the data is stale or memory is missing, which
        // matches the two non-sample status keys.
        summary.Children.Add(Theme.Label(MonitoringText.Format(status,observed),12,!stale&&snapshot.Memory is not null?Theme.Muted:Theme.Warning));
        var trace = new Sparkline{Values=history.ToArray(),Scale=100,Height=134,Margin=new Thickness(0,12,0,0)};
        AutomationProperties.SetName(trace,MonitoringText.Get("RamChart"));
        var plot = new Grid();
        plot.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        plot.ColumnDefinitions.Add(new ColumnDefinition());
        var axis = new Grid{Margin=new Thickness(0,12,8,0)};
        // The three labels share one grid cell and are separated only by alignment, placing 100,
        // 50 and 0 at the top, middle and bottom beside the trace.
        foreach(var mark in new[]{(100,VerticalAlignment.Top),(50,VerticalAlignment.Center),(0,VerticalAlignment.Bottom)})
        {
            var text = Theme.Label(Display.Percent(mark.Item1),10,Theme.Muted);
            text.VerticalAlignment=mark.Item2;
            axis.Children.Add(text);
        }
        plot.Children.Add(axis);
        Grid.SetColumn(trace,1);
        plot.Children.Add(trace);
        summary.Children.Add(plot);
        // OfType drops null gaps, so the count, minimum and maximum cover real samples only; for
        // example, [null, 40, 60] gives 2 samples, the "many" text, and a range from 40 to 60.
        var samples = history.OfType<double>().ToArray();
        if(samples.Length!=0)summary.Children.Add(Theme.Label(MonitoringText.Format(samples.Length==1?"RamHistoryOne":"RamHistoryMany",samples.Length,Display.Percent(samples.Min()),Display.Percent(samples.Max())),12,Theme.Muted));
        if(!stale)
        {
            // Without a package reading, the user setting is clamped, so 5 becomes 10 and 600
            // becomes 300; with a reading, the fixed package sample period is shown instead.
            var interval=snapshot.PackageReading is null?Math.Clamp(settings.Interval,10,300):TelemetryDocument.SampleSeconds;
            summary.Children.Add(Theme.Label(MonitoringText.Format("RamInterval",interval),11,Theme.Muted));
        }
        page.Children.Add(Studio.Card(summary));

        var amounts=new StackPanel();
        // Each row is a two-column grid with the label stretching on the left and the value in an
        // auto-width right column.
        void row(string key,string value)
        {
            var grid=new Grid{Margin=new Thickness(0,3,0,3)};
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            grid.Children.Add(Theme.Label(MonitoringText.Get(key),13,Theme.Muted));
            var number=Theme.Label(value,14);
            Grid.SetColumn(number,1);
            grid.Children.Add(number);
            amounts.Children.Add(grid);
        }
        // Null amounts add no row, so absent fields simply do not appear.
        void bytes(string key,double? value)
        {
            if(value is not null)row(key,Display.Bytes(value));
        }
        // The exact byte count is preferred; otherwise the system "ram_size" value is shown as
        // megabytes, but only when it is positive.
        if(snapshot.InstalledMemoryBytes is not null)bytes("RamInstalled",snapshot.InstalledMemoryBytes);
        else if(Json.Number(snapshot.System,"ram_size") is { } megabytes&&megabytes>0)row("RamInstalled",MonitoringText.Format("RamMegabytes",megabytes));
        bytes("RamAvailable",snapshot.AvailableMemoryBytes);
        bytes("RamCached",snapshot.CachedMemoryBytes);
        bytes("RamTotalSwap",snapshot.TotalSwapBytes);
        bytes("RamAvailableSwap",snapshot.AvailableSwapBytes);
        // The amounts card is omitted entirely when no row was added.
        if(amounts.Children.Count>0)page.Children.Add(Studio.Card(amounts));
        if(!stale&&packageStatus?.State is null or TelemetryReadState.Ready&&snapshot.PackageReading?.MemoryModules is { Devices.Count: > 0 } devices)
            page.Children.Add(MemoryModuleView.Build(devices));
        return page;
    }
}
