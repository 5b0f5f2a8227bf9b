/*
 * Finds Synology NAS candidates without mDNS. FactoryNameAsync resolves the factory host name
 * through the system resolver, and Candidates scans the Windows IPv4 neighbor table for hardware
 * addresses with known prefixes. Both keep only addresses in the given interfaces' subnets.
 * ConfirmAsync probes a candidate for the DSM API info catalog over HTTP on port 5000, and
 * IsDsmCatalog judges the reply.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Buffers;
using System.Net;
using System.Net.Sockets;

namespace NasDesk;

public static class SynologyDiscoveryNeighbors
{
    /// <summary>
    /// Content-Length must be from 1 to this many bytes, and no more than this is read.
    /// </summary>
    const int CatalogLimit = 16 * 1024;
    const string CatalogPath = "/webapi/query.cgi?api=SYNO.API.Info&version=1&method=query"
                               + "&query=SYNO.API.Auth,SYNO.DSM.Info,SYNO.Storage.CGI.Storage";

    /// <summary>
    /// Compares the first three bytes of a hardware address with two fixed prefixes.
    /// </summary>
    public static bool IsSynologyPrefix(byte first, byte second, byte third)
        => (first == 0x00 && second == 0x11 && third == 0x32) || (first == 0x90 && second == 0x09 && third == 0xD0);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetIpNetTable2(ushort family, out IntPtr table);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void FreeMibTable(IntPtr table);

    /// <summary>
    /// Mirrors the 28-byte SOCKADDR_INET union; only the family and the IPv4 address at offset 4
    /// are read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    private struct SocketAddress
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(4)] public uint IPv4;
    }

    /// <summary>
    /// Spans the 32-byte physical address field; only its first three bytes are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    private struct HardwareAddress
    {
        public byte First, Second, Third;
    }

    /// <summary>
    /// Follows the MIB_IPNET_ROW2 layout, so PtrToStructure and SizeOf can step through native
    /// rows; field order and sizes must match.
    /// </summary>
    private struct NeighborRow
    {
        public SocketAddress Address;
        public uint InterfaceIndex;
        public ulong InterfaceLuid;
        public HardwareAddress Hardware;
        public uint AddressLength;
        public int State;
        /// <summary>
        /// The low two bits are the IsRouter and IsUnreachable flags.
        /// </summary>
        public byte Flags;
        public uint ReachabilityTime;
    }

    /// <summary>
    /// A row count followed by the rows, laid out one after another in native memory.
    /// </summary>
    private struct NeighborTable
    {
        public uint Count;
        public NeighborRow First;
    }

    /// <summary>
    /// Resolves "synologynas" to IPv4 only, within 3 seconds. It keeps at most 8 distinct addresses
    /// that fall in some interface's subnet; resolver errors and the deadline give an empty array.
    /// </summary>
    internal static async Task<IPAddress[]> FactoryNameAsync(
        (int Index, IPAddress Address, int PrefixLength)[] interfaces, CancellationToken ct)
    {
        if (interfaces.Length == 0) return [];
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            var addresses = await Dns.GetHostAddressesAsync("synologynas", AddressFamily.InterNetwork, deadline.Token)
                .ConfigureAwait(false);
            return addresses.Distinct().Where(ip => interfaces.Any(n => SynologyDiscovery.SameSubnet(ip, n.Address, n.PrefixLength))).Take(8).ToArray();
        }
        catch (SocketException) { return []; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return []; }
    }

    internal static IPAddress[] Candidates((int Index, IPAddress Address, int PrefixLength)[] interfaces)
    {
        // Family 2 is IPv4. A nonzero status or a null table yields nothing; once a table exists,
        // it is freed in finally.
        if (interfaces.Length == 0 || GetIpNetTable2(2, out IntPtr table) is not 0 || table == IntPtr.Zero) return [];
        try
        {
            var result = new HashSet<IPAddress>();
            int count = Marshal.ReadInt32(table);
            // OffsetOf includes any padding between the count and the first row.
            var row = table + Marshal.OffsetOf<NeighborTable>(nameof(NeighborTable.First)).ToInt32();
            int size = Marshal.SizeOf<NeighborRow>();
            for (int i = 0; i < count && result.Count < 64; i++, row += size)
            {
                var info = Marshal.PtrToStructure<NeighborRow>(row);
                // Keeps IPv4 entries with 6-byte hardware addresses in states 2 to 6, which
                // excludes unreachable and incomplete entries.
                bool skip = info.Address.Family != 2 || info.AddressLength != 6 || info.State is < 2 or > 6;
                if (skip || (info.Flags & 3) != 0 || !IsSynologyPrefix(info.Hardware.First, info.Hardware.Second, info.Hardware.Third)) continue;
                // The native address is in network order; GetBytes writes its bytes back in memory
                // order.
                var address = new IPAddress(BitConverter.GetBytes(info.Address.IPv4));
                // The entry must belong to a given interface by index and lie in that interface's
                // subnet; collection stops at 64 addresses.
                if (interfaces.Any(n => n.Index == info.InterfaceIndex
                                        && SynologyDiscovery.SameSubnet(address, n.Address, n.PrefixLength)))
                    result.Add(address);
            }
            return [.. result];
        }
        finally { FreeMibTable(table); }
    }

    /// <summary>
    /// Requires success true and a data object. In it, SYNO.API.Auth, SYNO.DSM.Info and
    /// SYNO.Storage.CGI.Storage must each have a path ending in .cgi and 1 &lt;= minVersion &lt;=
    /// maxVersion. For example, versions 1 and 7 pass, and a minVersion of 0 fails.
    /// </summary>
    public static bool IsDsmCatalog(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("success", out var ok)
            || ok.ValueKind != JsonValueKind.True || !root.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object) return false;
        foreach (string name in new[] { "SYNO.API.Auth", "SYNO.DSM.Info", "SYNO.Storage.CGI.Storage" })
        {
            if (data.TryGetProperty(name, out var api)
                && api.ValueKind == JsonValueKind.Object
                && Json.Text(api, "path").EndsWith(".cgi", StringComparison.Ordinal)
                && Json.Child(api, "minVersion") is { ValueKind: JsonValueKind.Number } min
                && min.TryGetInt32(out int low)
                && Json.Child(api, "maxVersion") is { ValueKind: JsonValueKind.Number } max
                && max.TryGetInt32(out int high) && low is >= 1 && low <= high) continue;
            return false;
        }
        return true;
    }

    internal static async Task<SynologyDiscoveryItem?> ConfirmAsync(
        System.Net.Http.HttpClient http, IPAddress sender, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each probe gets one second and still ends early on caller cancellation.
        deadline.CancelAfter(TimeSpan.FromSeconds(1));
        using var request = new System.Net.Http.HttpRequestMessage(
            System.Net.Http.HttpMethod.Get, $"http://{sender}:5000{CatalogPath}")
        { Version = System.Net.HttpVersion.Version11, VersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionExact };
        // Any exception, including timeouts, cancellation and malformed JSON, makes the probe
        // return null.
        try
        {
            using var response = await http.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is not ( > 0 and <= CatalogLimit)) return null;
            using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            byte[] body = ArrayPool<byte>.Shared.Rent(CatalogLimit);
            try
            {
                int total = 0, count;
                // Each read asks only for the space left, so at most CatalogLimit bytes reach the
                // buffer.
                while ((count = await stream.ReadAsync(body.AsMemory(total, CatalogLimit - total), deadline.Token).ConfigureAwait(false)) > 0)
                {
                    if ((total += count) > CatalogLimit) return null;
                }
                if (total == 0) return null;
                // The rented array may be longer than requested, so only the first total bytes are
                // parsed; it is cleared when returned.
                using var json = JsonDocument.Parse(body.AsMemory(0, total));
                // Found over plain HTTP, but sign-in is HTTPS only: hand on DSM's default HTTPS port, marked as suggested.
                return IsDsmCatalog(json.RootElement) ? new SynologyDiscoveryItem(sender.ToString(), $"https://{sender}:5001", true) : null;
            }
            finally { ArrayPool<byte>.Shared.Return(body, clearArray: true); }
        }
        catch { return null; }
    }
}
