using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NasDesk;

public sealed record SynologyDiscoveryItem(string Name, string Address, bool SuggestedPort);
public sealed record SynologyDiscoveryResult(SynologyDiscoveryItem[] Devices, int WorkingInterfaces);
