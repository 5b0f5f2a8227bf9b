using System.Text.Json;

namespace NasDesk;

/// <summary>One deferred read: its data, or the error text that took its place.</summary>
public sealed record ExtraResult(JsonElement Data, string Error);
