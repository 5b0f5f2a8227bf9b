/*
 * Validates a telemetry history JSON body into points, maps read failures to display states, and
 * keeps two series: a package history replaced whole from the file, and a local rolling buffer.
 * Parse rejects any structural or range violation by throwing, and RecordFailure passes that error
 * through FromError to get a state. The timeline prefers package data while its newest sample is
 * within 60 seconds of now, otherwise it falls back to local samples. Plot flattens the chosen set
 * into four parallel series.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace NasDesk;

internal readonly record struct TelemetryFileStatus(TelemetryReadState State, DateTimeOffset? LastSample = null)
{
    internal static TelemetryReadState FromError(Exception error)
    {
        // Arm order matters: a DsmException with SessionExpired set maps to SignIn even when its
        // Code would match a later arm.
        return error switch
        {
            DsmException dsm when dsm.SessionExpired => TelemetryReadState.SignIn,
            DsmException { Code: 105 or 407 } => TelemetryReadState.AccessDenied,
            DsmException { Code: 408 } => TelemetryReadState.FileUnavailable,
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } => TelemetryReadState.SignIn,
            HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => TelemetryReadState.AccessDenied,
            HttpRequestException { StatusCode: HttpStatusCode.NotFound } => TelemetryReadState.FileUnavailable,
            OperationCanceledException => TelemetryReadState.TimedOut,
            JsonException or InvalidDataException => TelemetryReadState.InvalidFile,
            _ => TelemetryReadState.ReadFailed,
        };
    }
}

internal sealed record TelemetryPoint(
    long Time,
    double? Cpu,
    double? Ram,
    double? Received,
    double? Sent)
{
    internal MemoryModuleInventory? MemoryModules { get; init; }
    /// <summary>
    /// True only on the final sample, when it has a memoryModules property but
    /// MemoryModuleInventory.Read returned null for it.
    /// </summary>
    internal bool HasInvalidModuleField { get; init; }
}

internal static class TelemetryDocument
{
    internal const int Capacity = 240;
    internal const int SampleSeconds = 15;
    internal const int MaxBytes = 1_048_576;
    internal const string SharePath = "/NasBoxTelemetry/history-pro-v1.json";

    internal static TelemetryPoint[] Parse(ReadOnlyMemory<byte> body, DateTimeOffset now)
    {
        // The size check comes before parsing, so an oversized body never reaches the JSON parser.
        if (body.Length > MaxBytes) { throw new InvalidDataException(); }
        // Duplicate property names make Parse throw a JsonException, which FromError maps to
        // InvalidFile.
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 12, AllowDuplicateProperties = false });
        var root = document.RootElement;
        // Schema must be exactly the integer 1, and samples may hold at most Capacity entries, so
        // 241 samples throws.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("schema", out var schema) ||
            schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var value) || value != 1 ||
            !root.TryGetProperty("samples", out var samples) ||
            samples.ValueKind != JsonValueKind.Array || samples.GetArrayLength() > Capacity)
        {
            throw new InvalidDataException();
        }
        var result = new TelemetryPoint[samples.GetArrayLength()];
        // Starting at -1 means the first ts must be at least 0, and each later ts must be strictly
        // greater than the one before.
        long previous = -1;
        var index = 0;
        foreach (var sample in samples.EnumerateArray())
        {
            if (sample.ValueKind != JsonValueKind.Object ||
                !sample.TryGetProperty("ts", out var timeValue) ||
                timeValue.ValueKind != JsonValueKind.Number || !timeValue.TryGetInt64(out var time) ||
                time <= previous || time > now.ToUnixTimeSeconds() + 60)
            {
                throw new InvalidDataException();
            }
            var latest = index == result.Length - 1;
            // Memory modules are read only from the last sample; earlier points get null.
            var modules = latest ? MemoryModuleInventory.Read(sample, time) : null;
            // Cpu and ram must lie in 0..100, while rx and tx only need to be non-negative and at
            // most 9.223372036854776E18.
            result[index++] = new TelemetryPoint(time, Metric(sample, "cpu", 100), Metric(sample, "ram", 100), Metric(sample, "rx", 9.223372036854776E18), Metric(sample, "tx", 9.223372036854776E18))
            {
                MemoryModules = modules,
                HasInvalidModuleField = latest && modules is null && sample.TryGetProperty("memoryModules", out _),
            };
            previous = time;
        }
        return result;
    }

    internal static void ThrowIfDsmError(JsonElement root)
    {
        // Throws only when success is literally false and error.code is an int32; any other shape
        // returns without throwing.
        if (Json.Child(root, "success").ValueKind == JsonValueKind.False &&
            Json.Child(Json.Child(root, "error"), "code") is { ValueKind: JsonValueKind.Number } code &&
            code.TryGetInt32(out var value))
        {
            throw new DsmException(DsmClient.ErrorText(value), value);
        }
    }

    private static double? Metric(JsonElement sample, string name, double upper)
    {
        // A missing key throws, but an explicit null is accepted and gives a null metric.
        if (!sample.TryGetProperty(name, out var value)) { throw new InvalidDataException(); }
        if (value.ValueKind == JsonValueKind.Null) { return null; }
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || number < 0 || number > upper)
        {
            throw new InvalidDataException();
        }
        return number;
    }
}

internal sealed class TelemetryTimeline
{
    /// <summary>
    /// Never holds more than 60 points, because Record drops the oldest once that count is reached.
    /// </summary>
    private readonly List<TelemetryPoint> local = new();
    private TelemetryPoint[] package = Array.Empty<TelemetryPoint>();
    private TelemetryReadState state;

    internal TelemetryPoint? LatestPackage => package.Length == 0 ? null : package[^1];
    internal DateTimeOffset NextRead { get; set; }
    internal DateTimeOffset? LastPackage => LatestPackage is { } point
        ? DateTimeOffset.FromUnixTimeSeconds(point.Time)
        : null;

    internal bool UsesPackage(DateTimeOffset now)
    {
        // With the last package sample at 100 s, a now of 160 s returns true and 161 s returns
        // false.
        return LastPackage is { } last && now - last <= TimeSpan.FromSeconds(60);
    }

    internal bool HasLocal => local.Exists(point => point.Cpu is not null || point.Ram is not null ||
        point.Received is not null || point.Sent is not null);

    internal void ReplacePackage(TelemetryPoint[] points)
    {
        package = points;
        // A file that parses but holds no samples is still reported as InvalidFile.
        state = points.Length == 0 ? TelemetryReadState.InvalidFile : TelemetryReadState.Ready;
    }

    internal void RecordFailure(Exception error)
    {
        package = Array.Empty<TelemetryPoint>();
        state = TelemetryFileStatus.FromError(error);
    }

    /// <summary>
    /// Ready becomes Stale once the package is older than 60 seconds; other states pass through
    /// unchanged.
    /// </summary>
    internal TelemetryFileStatus ReadStatus(DateTimeOffset now) => new(
        state == TelemetryReadState.Ready && !UsesPackage(now) ? TelemetryReadState.Stale : state,
        LastPackage);

    internal void Record(TelemetryPoint point)
    {
        // Points whose time is not after the last recorded one are dropped silently.
        if (local.Count > 0 && local[^1].Time >= point.Time) { return; }
        if (local.Count == 60) { local.RemoveAt(0); }
        local.Add(point);
    }

    internal void Plot(DateTimeOffset now, int localSeconds, List<double?> cpu, List<double?> ram, List<double?> rx, List<double?> tx)
    {
        cpu.Clear(); ram.Clear(); rx.Clear(); tx.Clear();
        var usePackage = UsesPackage(now);
        IReadOnlyList<TelemetryPoint> points = usePackage ? package : local;
        // The gap limit is twice the interval, and a non-positive localSeconds is clamped to 1,
        // giving 2. For package data the limit is 30 s, so samples at 0 and 45 get a null row
        // between them.
        var maximumGap = Math.Max(1, usePackage ? TelemetryDocument.SampleSeconds : localSeconds) * 2L;
        TelemetryPoint? previous = null;
        foreach (var point in points)
        {
            if (previous is not null && point.Time - previous.Time > maximumGap)
            {
                // The null row sits in all four lists at once, so index i still refers to the same
                // moment in every series.
                cpu.Add(null); ram.Add(null); rx.Add(null); tx.Add(null);
            }
            cpu.Add(point.Cpu); ram.Add(point.Ram); rx.Add(point.Received); tx.Add(point.Sent);
            previous = point;
        }
    }
}
