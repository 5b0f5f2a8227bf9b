using System.Net;
using System.Net.Sockets;

namespace NasDesk;

/// <summary>The server part (\\host) of the Windows paths to a NAS's shared folders.</summary>
internal static class WindowsFileHost
{
    /// <summary>
    /// The host name from Preferences when it was entered for this NAS, else the name the NAS is known by
    /// after sign-in, else the host of its address.
    /// </summary>
    internal static string HostName(Uri address, string? host, string? hostAddress, string? authenticatedHostname = null) =>
        !string.IsNullOrWhiteSpace(host) && hostAddress is not null && LocalFileAccess.MatchesAddress(address, hostAddress) ? host.Trim()
        : !string.IsNullOrWhiteSpace(authenticatedHostname) ? authenticatedHostname.Trim()
        : address.DnsSafeHost;

    /// <summary>\\host, once the host is known to lead only to private-network addresses.</summary>
    internal static async Task<string> ResolveServerRootAsync(Uri address, string? host, string? hostAddress, CancellationToken ct,
        string? authenticatedHostname = null)
    {
        string name = HostName(address, host, hostAddress, authenticatedHostname);
        // The check runs on the exact name put into the path, so a path is only returned for a
        // host that passed.
        await LocalFileAccess.EnsurePrivateHostAsync(name, ct);
        // For an IPv6 address "fe80::1%3" this gives \\fe80--1s3.ipv6-literal.net; a name or IPv4
        // address stays as it is, e.g. \\nas.local.
        return Root(name);
    }

    // An IPv6 address goes into a UNC path in its ipv6-literal.net form.
    internal static string Root(string name) => @"\\" + (IPAddress.TryParse(name, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6
        ? ip.ToString().Replace(':', '-').Replace('%', 's') + ".ipv6-literal.net" : name);
}
