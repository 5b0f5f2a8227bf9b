/*
 * Discovers Synology NAS devices on one local IPv4 link through mDNS. BrowseAsync multicasts a PTR
 * query for HTTP services and an A query for the factory host name, then collects replies into one
 * Records set per sender. ReadPacket decodes each reply, using Name for compressed names, and
 * merges it only when the whole packet parses. BrowseAsync then asks follow-up TXT, SRV and A
 * questions for anything still missing. Devices joins service, target, address and TXT data per
 * sender, keeping entries whose address is the sender itself and whose TXT data names a Synology
 * NAS model.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace NasDesk;

public static class SynologyDiscoveryBonjour
{
    /// <summary>
    /// BrowseAsync also uses this port to drop replies that did not come from port 5353.
    /// </summary>
    static readonly IPEndPoint Group = new(IPAddress.Parse("224.0.0.251"), 5353);
    /// <summary>
    /// Throws on invalid UTF-8, so a bad label or TXT entry raises DecoderFallbackException and
    /// ReadPacket rejects the packet.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    const string Service = "_http._tcp.local";
    const string FactoryName = "synologynas.local";
    /// <summary>
    /// Query writes the record type as a single byte, so each of these codes must stay below 256.
    /// </summary>
    const int A = 1;
    const int Ptr = 12;
    const int Txt = 16;
    const int Srv = 33;

    /// <summary>
    /// A fresh Records means only data carried in this one packet can be joined; a rejected packet
    /// gives an empty array.
    /// </summary>
    public static SynologyDiscoveryItem[] Parse(byte[] packet, ushort id, IPAddress sender)
    {
        var records = new Records();
        return ReadPacket(packet, id, records) ? [.. Devices(records, sender)] : [];
    }

    static int UInt16(byte[] bytes, int pos) => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(pos, 2));

    /// <summary>
    /// Reads a possibly compressed DNS name at pos and advances pos past it; after a compression
    /// pointer, pos resumes just after the first two-byte pointer. For example, bytes 3 'n' 'a' 's'
    /// 0 at offset 12 give "nas" and leave pos at 17. Any failure throws InvalidDataException.
    /// </summary>
    static string Name(byte[] bytes, ref int pos)
    {
        var labels = new List<string>();
        int next = pos, start = -1, used = 0;
        for (int i = 0; i < 128 && next < bytes.Length; i++)
        {
            int at = next, count = bytes[next++];
            if (count == 0)
            {
                pos = start >= 0 ? start : next;
                return string.Join('.', labels);
            }
            if ((count & 0xC0) == 0xC0)
            {
                if (next >= bytes.Length) break;
                // A pointer is the low 14 bits of two bytes; it must point before the byte it was
                // read from, so every jump goes backward and jumps cannot cycle.
                int pointer = ((count & 0x3F) << 8) | bytes[next++];
                if (pointer >= at) break;
                // Only the first jump sets the resume point; later jumps inside the target name
                // must not move it.
                if (start < 0) start = next;
                next = pointer;
                continue;
            }
            // A label may be at most 63 bytes and must fit in the buffer; labels plus their length
            // bytes may total at most 255, counted across jumps.
            if (count > 63 || count > bytes.Length - next || (used += count + 1) > 255) break;
            string label = Utf8.GetString(bytes, next, count);
            // A dot inside a label would make the joined name ambiguous, so such labels are
            // refused, as are control characters.
            if (label.Contains('.') || label.Any(char.IsControl)) break;
            labels.Add(label);
            next += count;
        }
        throw new InvalidDataException();
    }

    // Reads one mDNS response to query id into records: PTR for the service, SRV targets, A addresses and
    // TXT metadata. A malformed packet, another id or a query changes nothing and reads as false.
    static bool ReadPacket(byte[] bytes, int id, Records records)
    {
        // Record writes are deferred as actions and run only after the whole packet parses; this
        // is how a failing packet leaves records untouched.
        var found = new List<Action>();
        try
        {
            // The id is in bytes 0-1, bit 0x80 of byte 2 must mark a response, and the response
            // code in the low nibble of byte 3 must be zero.
            if (bytes.Length < 12 || UInt16(bytes, 0) != id || (bytes[2] & 0x80) == 0 || (bytes[3] & 0x0F) != 0)
                return false;
            // Answer, authority and additional counts are summed, so all three sections are read
            // as one run of records.
            int pos = 12, questions = UInt16(bytes, 4), answers = UInt16(bytes, 6) + UInt16(bytes, 8) + UInt16(bytes, 10);
            for (int i = 0; i < questions; i++)
            {
                Name(bytes, ref pos);
                pos += 4;
            }
            for (int i = 0; i < answers && i < 256; i++)
            {
                string owner = Name(bytes, ref pos);
                // After the owner name come type at +0, class at +2, TTL at +4, data length at +8
                // and data from +10. A short buffer throws ArgumentOutOfRangeException, which is
                // caught as ArgumentException.
                int type = UInt16(bytes, pos), length = UInt16(bytes, pos + 8), data = pos + 10;
                if (length > bytes.Length - data) return false;
                // pos jumps by the declared data length, so the next record is found even when a
                // name inside the data was compressed.
                pos = data + length;
                int at = data;
                switch (type)
                {
                    case Ptr when string.Equals(owner, Service, StringComparison.OrdinalIgnoreCase):
                        string instance = Name(bytes, ref at);
                        if (instance.EndsWith("." + Service, StringComparison.OrdinalIgnoreCase))
                            found.Add(() => records.Services.Add(instance));
                        break;
                    // SRV data opens with priority, weight and port, two bytes each; the port is
                    // skipped and only the target host is kept.
                    case Srv when length > 6:
                        at += 6;
                        string target = Name(bytes, ref at);
                        found.Add(() => records.Targets[owner] = target);
                        break;
                    case A when length == 4:
                        IPAddress address = new(bytes.AsSpan(data, 4));
                        found.Add(() => records.Addresses[owner] = address);
                        break;
                    case Txt:
                        Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);
                        // TXT data is a run of length-prefixed strings. Entries without '=' or
                        // with an empty key are dropped, and for a repeated key the first value
                        // wins through TryAdd.
                        for (int next = data; next < pos; next += 1 + bytes[next])
                        {
                            // An entry that would run past this record's data rejects the whole
                            // packet.
                            if (bytes[next] > pos - next - 1) return false;
                            string entry = Utf8.GetString(bytes, next + 1, bytes[next]);
                            int equals = entry.IndexOf('=');
                            if (equals > 0) pairs.TryAdd(entry[..equals], entry[(equals + 1)..]);
                        }
                        found.Add(() => records.Metadata[owner] = pairs);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or DecoderFallbackException)
        {
            return false;
        }
        found.ForEach(apply => apply());
        return true;
    }

    /// <summary>
    /// Accumulates reply data, keyed case-insensitively by DNS name: service instances, each
    /// instance's SRV target, each host's IPv4 address, and each instance's TXT pairs. Later
    /// records for the same name overwrite earlier ones.
    /// </summary>
    sealed class Records
    {
        public readonly HashSet<string> Services = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Targets = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, IPAddress> Addresses = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Dictionary<string, string>> Metadata =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Follows each instance to its SRV target and that target's A address. An instance is kept
    /// only if the address equals the sender, the TXT vendor is Synology and the model passes
    /// IsNasModelNumber.
    /// </summary>
    static IEnumerable<SynologyDiscoveryItem> Devices(Records records, IPAddress sender)
    {
        foreach (string server in records.Services)
        {
            if (!records.Targets.TryGetValue(server, out string? target)
                || !records.Addresses.TryGetValue(target, out IPAddress? address)
                || !address.Equals(sender)
                || !records.Metadata.TryGetValue(server, out Dictionary<string, string>? txt)
                || !string.Equals(txt.GetValueOrDefault("vendor"), "Synology", StringComparison.OrdinalIgnoreCase)
                || !SynologyDiscovery.IsNasModelNumber(txt.GetValueOrDefault("model") ?? ""))
                continue;
            // Strips the service suffix, so "Office._http._tcp.local" becomes "Office"; an empty
            // name, or one with control or format characters, falls back to the address text.
            string name = server[..^(Service.Length + 1)];
            if (name.Length == 0 || name.Any(c => char.IsControl(c)
                                                  || char.GetUnicodeCategory(c) == UnicodeCategory.Format))
                name = address.ToString();
            bool secure = ushort.TryParse(txt.GetValueOrDefault("secure_admin_port"), NumberStyles.None, CultureInfo.InvariantCulture, out ushort port) && port != 0;
            yield return new(name, new UriBuilder("https", address.ToString(), secure ? port : 5001).Uri.GetLeftPart(UriPartial.Authority), !secure);
        }
    }

    /// <summary>
    /// Writes the id, zero flags and a question count of 1, then the name as length-prefixed
    /// labels. For type 12 the last five bytes are 0, 0, 12, 0, 1: the terminator, QTYPE and
    /// QCLASS.
    /// </summary>
    static byte[] Query(int id, string name, int type)
    {
        using MemoryStream stream = new();
        stream.Write([(byte)(id >> 8), (byte)id, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0]);
        foreach (string label in name.Split('.'))
        {
            byte[] encoded = Utf8.GetBytes(label);
            stream.WriteByte((byte)encoded.Length);
            stream.Write(encoded);
        }
        stream.Write([0, 0, (byte)type, 0, 1]);
        return stream.ToArray();
    }

    /// <summary>
    /// Browses until 3.2 seconds pass or 128 packets arrive. Deadline expiry and socket errors
    /// return what was gathered, while cancellation through ct is rethrown. Sent tells whether the
    /// first query went out, so a caller can tell a send failure from an empty result.
    /// </summary>
    internal static async Task<(bool Sent, SynologyDiscoveryItem[] Items, IPAddress[] FactoryNameAnswered)>
        BrowseAsync(UnicastIPAddressInformation local, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMilliseconds(3200));
        Dictionary<IPAddress, Records> answers = [];
        HashSet<(string Name, int Type)> asked = [];
        // The upper bound is exclusive, so the id is 1 to 65535; ReadPacket drops replies carrying
        // another id.
        int id = RandomNumberGenerator.GetInt32(1, 65536);
        UdpClient? udp = null;
        async Task Ask(string name, int type)
        {
            // Each name and type pair is asked at most once, with at most 32 follow-up questions
            // per browse.
            if (asked.Count >= 32 || !asked.Add((name, type))) return;
            await udp!.SendAsync(Query(id, name, type), Group, deadline.Token).ConfigureAwait(false);
        }

        bool sent = false;
        try
        {
            using UdpClient socket = udp = new(new IPEndPoint(local.Address, 0));
            // Binding to the interface address and naming it as the multicast interface sends
            // queries out this adapter; TTL 1 keeps them on the local link.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.Address.GetAddressBytes());
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
            await udp.SendAsync(Query(id, Service, Ptr), Group, deadline.Token).ConfigureAwait(false);
            sent = true;
            await udp.SendAsync(Query(id, FactoryName, A), Group, deadline.Token).ConfigureAwait(false);
            for (int packets = 0; packets < 128; packets++)
            {
                var received = await udp.ReceiveAsync(deadline.Token).ConfigureAwait(false);
                var sender = received.RemoteEndPoint.Address;
                // Replies must come from port 5353 and from the interface's subnet; at most 32
                // distinct senders get a Records set, and further senders are ignored.
                if (received.RemoteEndPoint.Port != Group.Port || !SynologyDiscovery.SameSubnet(sender, local.Address, local.PrefixLength)
                    || (!answers.TryGetValue(sender, out Records? data) && answers.Count >= 32)) continue;
                // data is null for a new sender, so a fresh Records is stored; otherwise records
                // from that sender's earlier packets are extended.
                answers[sender] = data ??= new();
                if (!ReadPacket(received.Buffer, id, data))
                    continue;
                // Only the first 16 instances get follow-up questions, which keeps the 32-question
                // budget from going to one sender.
                foreach (string instance in data.Services.Take(16))
                {
                    if (!data.Metadata.ContainsKey(instance)) await Ask(instance, Txt);
                    if (!data.Targets.TryGetValue(instance, out string? target)) await Ask(instance, Srv);
                    else if (!data.Addresses.ContainsKey(target)) await Ask(target, A);
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (SocketException) { }
        // A sender counts as answering the factory name only when its own A record for that name
        // holds its own address.
        var names = answers.Where(p => p.Value.Addresses.TryGetValue(FactoryName, out var value) && value.Equals(p.Key)).Select(p => p.Key).ToArray();
        return (sent, answers.SelectMany(pair => Devices(pair.Value, pair.Key)).ToArray(), names);
    }
}
