/*
 * Immutable record pairing a method name and timestamp with an optional error code.
 */
namespace NasDesk;

public sealed record ApiObservation(string Method, DateTimeOffset Time, int? ErrorCode);
