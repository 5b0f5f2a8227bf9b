/*
 * Holds a profile id and name, plus an init-only numeric-id flag.
 */
namespace NasDesk;

internal sealed record SpaceAnalyzerProfile(string Id, string Name)
{
    internal bool NumericId { get; init; }
}
