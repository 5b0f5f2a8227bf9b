/*
 * Immutable record of an advertised flag, optional minimum and maximum, and observations.
 */
namespace NasDesk;

public sealed record ApiProfile(bool Advertised, int? Minimum, int? Maximum, ApiObservation LatestReply, ApiObservation? VerifiedChange = null);
