/*
 * Groups storage samples by volume, cuts each volume's history to a daily window, and classifies
 * it into a forecast state; for steady growth it also derives bytes per day and the time usage
 * crosses the threshold percentage. Calculate produces the array that Build turns into one card
 * per volume, with a sparkline when the window has at least two days. The view reads HorizonDays
 * and MinimumDays, so the messages follow the same limits the calculation uses.
 */
namespace NasDesk;

using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>Storage usage recorded for one volume at a specific sample time.</summary>
public sealed record StorageHistoryPoint(
    DateTimeOffset Time,
    string Volume,
    double Used,
    double Total) {
    /// <summary>Identity of the volume, when it was recorded.</summary>
    public string? VolumeUuid { get; init; }
}

/// <summary>
/// Assesses a volume's measured storage trend against a usage threshold.
///
/// The window keeps the newest sample of each day over the last thirty days and stops at the first sample whose
/// capacity or volume identity differs from the latest one. Fewer than seven distinct days is still collecting.
/// The assessment starts after the last gap of more than two days. A falling or flat trend reports no growth, a
/// poorly correlated one is uneven. Positive growth uses an ordinary daily least-squares regression.
/// </summary>
internal static class StorageForecast {
    internal const int WindowDays = 30;
    internal const int MinimumDays = 7;
    /// <summary>
    /// A projected crossing further out than this many days reports BeyondHorizon: it keeps the
    /// rate but gives no date.
    /// </summary>
    internal const int HorizonDays = 90;

    /// <summary>
    /// Samples later than now are dropped. The rest are grouped by exact, ordinal volume name,
    /// ordered by culture-aware name, and passed newest-first. Every group has at least one sample,
    /// so CalculateVolume can read index 0. Empty input gives an empty array, and a threshold
    /// outside 1 to 100 throws.
    /// </summary>
    internal static VolumeForecast[] Calculate(
        IEnumerable<StorageHistoryPoint> points,
        DateTimeOffset now,
        int threshold) {
        if (threshold is < 1 or > 100) {
            throw new ArgumentOutOfRangeException(nameof(threshold));
        }

        return points
            .Where(p => p.Time <= now)
            .GroupBy(p => p.Volume, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.CurrentCulture)
            .Select(group => CalculateVolume(
                [.. group.OrderByDescending(p => p.Time)],
                now,
                threshold))
            .ToArray();
    }

    private static VolumeForecast CalculateVolume(
        StorageHistoryPoint[] newestFirst,
        DateTimeOffset now,
        int threshold) {
        var latest = newestFirst[0];
        var identity = StorageHistory.VolumeIdentity(latest.VolumeUuid);
        // A null identity ends here with an empty window, so the view draws no chart for it.
        if (identity is null) {
            return new VolumeForecast(latest, [], ForecastState.NoIdentity, null, null);
        }

        // If the latest sample falls on day D, firstDay is D minus 29, giving thirty calendar days
        // inclusive.
        var firstDay = latest.Time.UtcDateTime.Date.AddDays(-(WindowDays - 1));
        // TakeWhile stops at the first mismatch instead of filtering, so samples older than a
        // capacity or identity change are excluded even where they match again. DistinctBy keeps
        // the first sample per date, which is the newest, and Reverse leaves the window
        // oldest-first.
        var days = newestFirst
            .TakeWhile(p => p.Time.UtcDateTime.Date >= firstDay
                && p.Total == latest.Total
                && StorageHistory.VolumeIdentity(p.VolumeUuid) == identity)
            .DistinctBy(p => p.Time.UtcDateTime.Date)
            .Reverse()
            .ToArray();

        // This test comes before Reached, so a sample older than a day reports Stale even when it
        // is over the threshold.
        if (now - latest.Time > TimeSpan.FromDays(1)) {
            return new VolumeForecast(latest, days, ForecastState.Stale, null, null);
        }

        // The percentage threshold is compared as a fraction, for example 85 becomes 0.85.
        if (latest.Used / latest.Total >= threshold / 100.0) {
            return new VolumeForecast(latest, days, ForecastState.Reached, null, null);
        }

        if (days.Length < MinimumDays) {
            return new VolumeForecast(latest, days, ForecastState.Collecting, null, null);
        }

        // runStart ends on the index after the last gap of more than two days. For dates 1, 2, 6,
        // 7 the gap of 4 sets runStart to 2. A gap of exactly 2 days, meaning one missed day,
        // keeps the run.
        var runStart = 0;
        for (var i = 1; i < days.Length; i++) {
            var day = days[i].Time.UtcDateTime.Date;
            var previous = days[i - 1].Time.UtcDateTime.Date;
            if ((day - previous).Days > 2) {
                runStart = i;
            }
        }

        var pattern = days.AsSpan(runStart);
        if (pattern.Length < MinimumDays) {
            return new VolumeForecast(latest, days, ForecastState.Collecting, null, null);
        }

        // The x value is elapsed days since the first run sample, fractional by time of day. The y
        // value is the used fraction.
        var origin = pattern[0].Time;
        var meanNumerator = 0.0;
        var meanUsed = 0.0;
        foreach (var point in pattern) {
            meanNumerator += (point.Time - origin).TotalDays;
            meanUsed += point.Used / point.Total;
        }

        var meanDay = meanNumerator / pattern.Length;
        meanUsed /= pattern.Length;

        var dayVariance = 0.0;
        var usageVariance = 0.0;
        var covariance = 0.0;
        foreach (var point in pattern) {
            var day = (point.Time - origin).TotalDays - meanDay;
            var usage = point.Used / point.Total - meanUsed;
            dayVariance += day * day;
            usageVariance += usage * usage;
            covariance += day * usage;
        }

        // The length check above guarantees at least seven samples, so pattern[^3] exists. Growth
        // also requires the latest usage to exceed both the run's first sample and its
        // third-newest one.
        if (covariance <= 0
            || latest.Used <= pattern[0].Used
            || latest.Used <= pattern[^3].Used) {
            return new VolumeForecast(latest, days, ForecastState.NoGrowth, null, null);
        }
        // This is r squared below 0.8, written without division: covariance squared compared with
        // 0.8 times the product of the two variances.
        if (usageVariance <= 0 || covariance * covariance < 0.8 * dayVariance * usageVariance) {
            return new VolumeForecast(latest, days, ForecastState.Uneven, null, null);
        }

        // The slope is a fraction per day, and multiplying by Total gives bytes per day. With
        // slope 0.002, usage 0.75 and threshold 85, the crossing comes after (0.85 - 0.75) / 0.002
        // = 50 days. With slope 0.001 it is 100 days, which is BeyondHorizon.
        var slope = covariance / dayVariance;
        var daysToThreshold = (threshold / 100.0 - latest.Used / latest.Total) / slope;
        if (daysToThreshold > HorizonDays) {
            return new VolumeForecast(
                latest,
                days,
                ForecastState.BeyondHorizon,
                slope * latest.Total,
                null);
        }

        // Usage is below the threshold here, so the crossing lies after the latest sample. It is
        // Due only when it falls between that sample and now.
        var crossing = latest.Time.AddDays(daysToThreshold);
        return crossing <= now
            ? new VolumeForecast(latest, days, ForecastState.Due, slope * latest.Total, null)
            : new VolumeForecast(latest, days, ForecastState.Estimate, slope * latest.Total, crossing);
    }
}

/// <summary>Presentation for the health dashboard's read-only storage assessment.</summary>
internal static class StorageForecastView {
    /// <summary>
    /// The threshold text is formatted once and reused in every card's message. The scroll viewer
    /// scrolls vertically only.
    /// </summary>
    internal static ScrollViewer Build(VolumeForecast[] forecasts, int threshold) {
        StackPanel list = new();
        var thresholdText = Display.Percent(threshold);
        AutomationProperties.SetAutomationId(list, "StorageForecast.List");

        foreach (var forecast in forecasts) {
            var point = forecast.Latest;
            StackPanel content = new();
            content.Children.Add(Studio.Heading(point.Volume));
            content.Children.Add(Theme.Label(HealthOperationsText.Format(
                "ForecastUsage",
                Display.Bytes(point.Used),
                Display.Bytes(point.Total),
                Display.Percent(point.Used / point.Total * 100)), 16));
            content.Children.Add(Theme.Label(
                HealthOperationsText.Format("ForecastReadAt", point.Time.LocalDateTime),
                12,
                Theme.Muted));

            if (forecast.Days.Length > 1) {
                AddChart(content, forecast.Days);
            }

            // Only BeyondHorizon, Due and Estimate carry a rate.
            if (forecast.BytesPerDay is { } bytesPerDay) {
                content.Children.Add(Theme.Label(
                    HealthOperationsText.Format("ForecastRate", Display.Bytes(bytesPerDay)),
                    14));
            }

            // Only Estimate sets ThresholdTime, so the null-forgiving read holds. States without
            // arguments use a key built from the state name, for example ForecastStale.
            var message = forecast.State switch {
                ForecastState.Estimate => HealthOperationsText.Format(
                    "ForecastEstimate",
                    thresholdText,
                    forecast.ThresholdTime!.Value.LocalDateTime),
                ForecastState.Reached => HealthOperationsText.Format("ForecastReached", thresholdText),
                ForecastState.BeyondHorizon => HealthOperationsText.Format(
                    "ForecastHorizon",
                    StorageForecast.HorizonDays),
                ForecastState.Collecting => HealthOperationsText.Format(
                    "ForecastCollecting",
                    StorageForecast.MinimumDays),
                _ => HealthOperationsText.Get("Forecast" + forecast.State),
            };
            content.Children.Add(Theme.Label(
                message,
                14,
                forecast.State == ForecastState.Reached ? Theme.Warning : Theme.Text));

            Border card = Studio.Card(content, 16);
            AutomationProperties.SetAutomationId(card, "StorageForecast.Volume");
            list.Children.Add(card);
        }

        return new ScrollViewer {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    private static void AddChart(StackPanel content, StorageHistoryPoint[] days) {
        var first = days[0].Time.UtcDateTime.Date;
        var last = days[^1].Time.UtcDateTime.Date;
        // One slot per calendar day from first to last; days without a sample stay null. For
        // samples on the 1st, 2nd and 5th the array has 5 slots, and slots 2 and 3 stay null.
        var values = new double?[(last - first).Days + 1];
        foreach (var point in days) {
            // Values are percentages, matching Scale 100 on the chart.
            values[(point.Time.UtcDateTime.Date - first).Days] = point.Used / point.Total * 100;
        }

        var scaleLabel = HealthOperationsText.Format(
            "ForecastChart",
            Display.Percent(0),
            Display.Percent(100));
        content.Children.Add(Theme.Label(scaleLabel, 12, Theme.Muted));

        Sparkline chart = new() {
            Values = values,
            Scale = 100,
            MinimumSamples = 2,
            Height = 58,
        };
        // Screen readers hear the same scale text that is shown above the chart.
        AutomationProperties.SetName(chart, scaleLabel);
        AutomationProperties.SetAutomationId(chart, "StorageForecast.Chart");
        content.Children.Add(chart);

        // With no column definitions both date labels share one cell, and right alignment moves
        // the end date to the far edge.
        Grid endpoints = new() { Margin = new Thickness(0, 0, 0, 8) };
        endpoints.Children.Add(Theme.Label(
            first.ToString("d", CultureInfo.CurrentCulture),
            11,
            Theme.Muted));
        var end = Theme.Label(last.ToString("d", CultureInfo.CurrentCulture), 11, Theme.Muted);
        end.HorizontalAlignment = HorizontalAlignment.Right;
        endpoints.Children.Add(end);
        content.Children.Add(endpoints);
    }
}
