/*
 * Groups the latest storage point, daily points, forecast state and optional growth rate.
 */
namespace NasDesk;

internal sealed record VolumeForecast(
    StorageHistoryPoint Latest, StorageHistoryPoint[] Days, ForecastState State,
    double? BytesPerDay = null, DateTimeOffset? ThresholdTime = null);
