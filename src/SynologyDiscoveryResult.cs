/*
 * Records holding discovered devices and a count of working interfaces.
 */
namespace NasDesk;

public sealed record SynologyDiscoveryItem(string Name, string Address, bool SuggestedPort);
public sealed record SynologyDiscoveryResult(SynologyDiscoveryItem[] Devices, int WorkingInterfaces);
