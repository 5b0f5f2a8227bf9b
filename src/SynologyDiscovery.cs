/*
 * Discovers NAS appliances on the machine's private IPv4 subnets. On each up, multicast-capable
 * address it sends an SSDP search and also runs Bonjour, Windows and neighbour lookups from
 * sibling classes. SSDP replies are kept only from same-subnet senders whose LOCATION points back
 * at themselves. Each description XML is fetched under a time and size cap, parsed without DTDs
 * and turned into an item whose address is an HTTPS origin. Unidentified nearby addresses are then
 * confirmed in batches, and the merged list is deduplicated by host and sorted by name.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace NasDesk;

/// <summary>Finds NAS appliances on the active private IPv4 subnets.</summary>
/// <remarks>The Synology UPnP description usually must be fetched over HTTP.
/// Sender/URL matching, a hard-disabled DOCTYPE, no redirects or proxy and a
/// small read cap guard this LAN-only, short-lived flow.  Bonjour and Windows
/// discovery replies are read as well, and unidentified nearby hosts on the
/// same subnets are then confirmed individually.</remarks>
public static class SynologyDiscovery
{
   /// <summary>
   /// SSDP multicast group and port; the search is sent here and replies arrive back on the sending
   /// socket.
   /// </summary>
   private static readonly IPEndPoint Multicast = new(IPAddress.Parse("239.255.255.250"), 1900);
   /// <summary>
   /// MX 2 lets responders delay up to two seconds, which fits inside the 3.2 s listen window of
   /// ListenAsync.
   /// </summary>
   private static readonly byte[] Query = Encoding.ASCII.GetBytes(
       "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n" +
       "MAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + Target + "\r\n\r\n");

   /// <summary>
   /// Replies (ST header) and descriptions (deviceType) must repeat this exact string, compared
   /// case-sensitively.
   /// </summary>
   private const string Target = "urn:schemas-upnp-org:device:Basic:1";
   /// <summary>
   /// Serves both as the XML reader's character limit and as the byte cap on a downloaded
   /// description.
   /// </summary>
   private const int MaxDocument = 64 * 1024;

   private sealed record Reply(Uri Description, IPAddress Sender);
   /// <summary>
   /// Sent is true once the multicast query left the socket, even if nothing answered.
   /// </summary>
   private sealed record InterfaceReplies(bool Sent, List<Reply> Replies);

   /// <summary>
   /// Case-insensitive prefix followed immediately by an ASCII digit: "DS920+" matches, while "DS"
   /// alone or "DSM" does not.
   /// </summary>
   internal static bool IsNasModelNumber(string model) =>
       new[] { "DS", "RS", "FS", "SA", "DVA", "UC", "HD", "DP", "PAS" }.Any(prefix =>
           model.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
           model.Length > prefix.Length && char.IsAsciiDigit(model[prefix.Length]));

   public static bool SameSubnet(IPAddress sender, IPAddress local, int prefix)
   {
      // Rejects non-IPv4 input, senders outside the private ranges, loopback, the local address
      // itself and prefixes outside 1..32.
      if (sender.AddressFamily != AddressFamily.InterNetwork ||
          local.AddressFamily != AddressFamily.InterNetwork ||
          !LocalFileAccess.IsPrivateAddress(sender) ||
          IPAddress.IsLoopback(sender) || sender.Equals(local) ||
          prefix is < 1 or > 32)
      {
         return false;
      }

      var a = sender.GetAddressBytes();
      var b = local.GetAddressBytes();
      for (var i = 0; i < 4; i++)
      {
         // Mask for octet i; subtraction binds before the shift. For prefix 20: octets 0–1 keep 8
         // bits (0xFF), octet 2 keeps 4 (0xFF<<4 truncates to 0xF0), octet 3 keeps 0 (0xFF<<8
         // truncates to 0x00).
         var mask = (byte)(0xFF << 8 - Math.Clamp(prefix - i * 8, 0, 8));
         if ((a[i] & mask) != (b[i] & mask)) return false;
      }
      return true;
   }

   /// <summary>
   /// Only a literal IP host equal to the sender passes; host names and URLs carrying user info
   /// never match.
   /// </summary>
   private static bool SameHost(Uri uri, IPAddress sender) =>
       string.IsNullOrEmpty(uri.UserInfo) &&
       IPAddress.TryParse(uri.Host, out var host) && host.Equals(sender);

   public static Uri? ParseLocation(string response, IPAddress sender)
   {
      // Real replies fit in one datagram; longer text is refused before splitting.
      if (response.Length > 8192) return null;
      // Headers must be CRLF-separated and a status line plus at least two more lines are
      // required.
      var lines = response.Split("\r\n");
      if (lines.Length < 3 ||
          !lines[0].Equals("HTTP/1.1 200 OK", StringComparison.OrdinalIgnoreCase))
         return null;
      string? location = null, target = null;
      foreach (var field in lines.Skip(1))
      {
         // A blank line ends the header block; anything after it is ignored.
         if (field.Length == 0) break;
         var separator = field.IndexOf(':');
         // One malformed header (no colon, or an empty name) rejects the whole response.
         if (separator <= 0) return null;
         var name = field[..separator];
         var value = field[(separator + 1)..].Trim();
         if (name.Equals("location", StringComparison.OrdinalIgnoreCase))
         {
            // A repeated LOCATION or ST header also rejects the response, so the two values are
            // unambiguous.
            if (location is not null) return null;
            location = value;
         }
         if (name.Equals("st", StringComparison.OrdinalIgnoreCase))
         {
            if (target is not null) return null;
            target = value;
         }
      }
      // A missing LOCATION fails TryCreate; the URL must also be http(s), point at the sender's
      // IP, and be a plain .xml path with no query or fragment.
      if (target != Target || !Uri.TryCreate(location, UriKind.Absolute, out var uri) ||
          !SameHost(uri, sender) ||
          uri.Scheme is not ("http" or "https") || uri.Query.Length != 0 ||
          uri.Fragment.Length != 0 ||
          !uri.AbsolutePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
         return null;
      return uri;
   }

   /// <summary>
   /// A DOCTYPE makes loading throw XmlException, as does exceeding the character limit; callers
   /// catch or propagate it.
   /// </summary>
   internal static XDocument? ParseXml(Stream stream)
   {
      var settings = new XmlReaderSettings
      {
         DtdProcessing = DtdProcessing.Prohibit,
         XmlResolver = null,
         MaxCharactersInDocument = MaxDocument
      };
      using var reader = XmlReader.Create(stream, settings);
      return XDocument.Load(reader);
   }

   public static SynologyDiscoveryItem? ParseDescription(Stream stream, IPAddress sender) =>
       ParseDevice(ParseXml(stream), sender);

   private static SynologyDiscoveryItem? ParseDevice(XDocument? doc, IPAddress sender)
   {
      var root = doc?.Root;
      var ns = (XNamespace)"urn:schemas-upnp-org:device-1-0";
      // Anything other than a UPnP root element leaves device null, so every field reads empty and
      // the type check below fails.
      var device = root?.Name == ns + "root" ? root.Element(ns + "device") : null;
      string Field(string key) => device?.Element(ns + key)?.Value.Trim() ?? "";
      var manufacturer = Field("manufacturer");
      // Null unless deviceType matches, the manufacturer is one of the three accepted spellings,
      // and either modelDescription or modelType identifies a NAS.
      if (Field("deviceType") != Target ||
          (!manufacturer.Equals("Synology", StringComparison.OrdinalIgnoreCase) &&
           !manufacturer.Equals("Synology Inc.", StringComparison.OrdinalIgnoreCase) &&
           !manufacturer.Equals("Synology Inc", StringComparison.OrdinalIgnoreCase) ||
           (!Field("modelDescription").Equals("Synology NAS", StringComparison.OrdinalIgnoreCase) &&
            !Field("modelType").Equals("NAS", StringComparison.OrdinalIgnoreCase))))
         return null;
      var name = Field("friendlyName");
      // An empty, overlong or control/format-character name falls back to the sender's address
      // text.
      if (name.Length is > 160 or 0 ||
          name.Any(c => char.IsControl(c) ||
              CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format))
         name = sender.ToString();
      // The presentation URL counts only when it is HTTPS, on the sender's IP, and free of query
      // and fragment; only its port is kept.
      var presentation =
          Uri.TryCreate(Field("presentationURL"), UriKind.Absolute, out var page) &&
          SameHost(page, sender) && page.Scheme == Uri.UriSchemeHttps &&
          page.Query.Length == 0 && page.Fragment.Length == 0;
      return new SynologyDiscoveryItem(name, new UriBuilder(
          Uri.UriSchemeHttps, sender.ToString(),
          presentation ? page!.Port : 5001).Uri.GetLeftPart(UriPartial.Authority),
          !presentation);
   }

   private static async Task<InterfaceReplies> ListenAsync(
       UnicastIPAddressInformation local, CancellationToken ct)
   {
      List<Reply> replies = [];
      var sent = false;
      using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // One 3.2 s budget covers sending and receiving; it is linked so caller cancellation also
      // stops the listen.
      deadline.CancelAfter(3200);
      try
      {
         // Binding to the interface address with an ephemeral port ties the query and its replies
         // to this interface.
         using var udp = new UdpClient(new IPEndPoint(local.Address, 0));
         udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.Address.GetAddressBytes());
         // TTL 1 keeps the search on the local link.
         udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
         await udp.SendAsync(Query, Multicast, deadline.Token).ConfigureAwait(false);
         sent = true;
         // Listening stops after 100 datagrams, 32 accepted replies, or the deadline, whichever
         // comes first.
         for (var i = 0; i < 100 && replies.Count < 32; i++)
         {
            var packet = await udp.ReceiveAsync(deadline.Token).ConfigureAwait(false);
            var sender = packet.RemoteEndPoint.Address;
            // Oversized or off-subnet datagrams are skipped but still count toward the 100.
            if (packet.Buffer.Length > 8192 ||
                !SameSubnet(sender, local.Address, local.PrefixLength)) continue;
            var location = ParseLocation(Encoding.ASCII.GetString(packet.Buffer), sender);
            // Duplicate description URLs from repeated replies are dropped.
            if (location is not null && !replies.Any(r => r.Description == location))
                replies.Add(new Reply(location, sender));
         }
      }
      catch (OperationCanceledException) when (!ct.IsCancellationRequested)
      {
      }
      catch (SocketException)
      {
      }
      // Deadline expiry and socket errors end normally with what was gathered; only caller
      // cancellation escapes the catch filters.
      return new InterfaceReplies(sent, replies);
   }

   internal static async Task<XDocument?> ReadDocumentAsync(
       HttpClient http, HttpRequestMessage request, CancellationToken ct)
   {
      using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // Each description fetch gets its own 3 s budget inside the caller's token.
      deadline.CancelAfter(3000);
      // A responder that refuses, is late or sends no XML gives nothing; the other responders stay.
      try
      {
         // Reading headers only lets the body be streamed under the size cap instead of buffered
         // whole.
         using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                                        .ConfigureAwait(false);
         if (response.StatusCode != HttpStatusCode.OK) return null;
         await using var source = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
         using var bounded = new MemoryStream();
         var input = new byte[8192];
         while (true)
         {
            var n = await source.ReadAsync(input, deadline.Token).ConfigureAwait(false);
            if (n == 0) break;
            // Once 60 KiB is buffered, a further 8 KiB chunk would pass 65536 bytes, so the
            // document is dropped.
            if (bounded.Length + n > MaxDocument) return null;
            await bounded.WriteAsync(input.AsMemory(0, n), deadline.Token).ConfigureAwait(false);
         }
         // Rewind so the XML reader starts at the first buffered byte.
         bounded.Position = 0;
         return ParseXml(bounded);
      }
      catch (Exception e) when (!ct.IsCancellationRequested &&
          e is HttpRequestException or OperationCanceledException or IOException or XmlException)
      {
         return null;
      }
   }

   private static async Task<SynologyDiscoveryItem?> ReadAsync(
       HttpClient http, Reply reply, CancellationToken ct)
   {
      using var request = new HttpRequestMessage(HttpMethod.Get, reply.Description);
      return ParseDevice(await ReadDocumentAsync(http, request, ct).ConfigureAwait(false), reply.Sender);
   }

   public static async Task<SynologyDiscoveryResult> FindAsync(CancellationToken ct)
   {
      ct.ThrowIfCancellationRequested();
      // Collects private, non-loopback IPv4 addresses with prefixes 1..31 from up, non-loopback
      // interfaces, each tagged with its interface index and multicast flag, keeping at most 16.
      var interfaces = NetworkInterface.GetAllNetworkInterfaces()
          .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                      n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                      n.Supports(NetworkInterfaceComponent.IPv4))
          .Select(n => new { Properties = n.GetIPProperties(), Multicast = n.SupportsMulticast })
          .Select(n => new { Index = n.Properties.GetIPv4Properties().Index, Addresses = n.Properties.UnicastAddresses, n.Multicast })
          .SelectMany(n => n.Addresses.Select(a =>
              new { n.Index, Address = a, n.Multicast }))
          .Where(n => n.Address.Address.AddressFamily == AddressFamily.InterNetwork &&
                      LocalFileAccess.IsPrivateAddress(n.Address.Address) &&
                      !IPAddress.IsLoopback(n.Address.Address) &&
                      n.Address.PrefixLength is > 0 and < 32)
          .DistinctBy(n => (n.Index, n.Address.Address))
          .Take(16).ToArray();
      // The per-interface result arrays below follow this order, which the Sent check at the end
      // relies on.
      var multicast = interfaces.Where(n => n.Multicast).ToArray();
      var local = multicast.Select(n => n.Address).ToArray();
      // Every subnet joins the neighbour discovery even when it is not
      // multicast-enabled.
      var subnets = interfaces.Select(n => (n.Index, n.Address.Address, n.Address.PrefixLength)).ToArray();
      // Started before the multicast queries so all four lookups run at the same time.
      var factoryQuery = SynologyDiscoveryNeighbors.FactoryNameAsync(subnets, ct);
      var ssdpQuery = Task.WhenAll(local.Select(n => ListenAsync(n, ct)));
      var bonjourQuery = Task.WhenAll(local.Select(n => SynologyDiscoveryBonjour.BrowseAsync(n, ct)));
      var windowsQuery = Task.WhenAll(local.Select(n => SynologyDiscoveryWindows.ListenAsync(n, ct)));
      await Task.WhenAll(ssdpQuery, bonjourQuery, windowsQuery, factoryQuery).ConfigureAwait(false);
      var collected = await ssdpQuery.ConfigureAwait(false);
      var bonjour = await bonjourQuery.ConfigureAwait(false);
      var windows = await windowsQuery.ConfigureAwait(false);

      // Redirects are off so each response comes from the requested host; proxies, cookies and
      // default credentials are not used.
      using var http = new HttpClient(new HttpClientHandler
      {
         AllowAutoRedirect = false,
         UseProxy = false,
         UseCookies = false,
         UseDefaultCredentials = false
      });
      // At most 32 distinct description URLs across all interfaces are fetched.
      var candidates = collected.SelectMany(c => c.Replies).DistinctBy(c => c.Description).Take(32).ToArray();
      List<SynologyDiscoveryItem> found =
          [.. bonjour.SelectMany(b => b.Items)];
      IEnumerable<SynologyDiscoveryWindows.Reply> windowsTargets =
          [.. windows.SelectMany(w => w.Replies).DistinctBy(r => r.Metadata).Take(32)];
      // Windows replies are deduplicated by Metadata, capped at 32 and read eight at a time.
      foreach (var group in windowsTargets.Chunk(8))
         found.AddRange((await Task.WhenAll(group.Select(r => SynologyDiscoveryWindows.ReadAsync(http, r, ct)))
             .ConfigureAwait(false)).OfType<SynologyDiscoveryItem>());
      foreach (var group in candidates.Chunk(8))
      {
         ct.ThrowIfCancellationRequested();
         var devices = await Task.WhenAll(group.Select(r => ReadAsync(http, r, ct))).ConfigureAwait(false);
         found.AddRange(devices.OfType<SynologyDiscoveryItem>());
      }

      // Addresses already identified are excluded from the neighbour probes below.
      var identified = found.Select(d => IPAddress.Parse(new Uri(d.Address).Host)).ToHashSet();
      var nearby = SynologyDiscoveryNeighbors.Candidates(subnets);
      var bonjourAddresses = bonjour.SelectMany(b => b.FactoryNameAnswered);
      var factoryNameAddresses = await factoryQuery.ConfigureAwait(false);
      IEnumerable<IPAddress> targets = [.. bonjourAddresses, .. factoryNameAddresses, .. nearby];
      // Candidates are taken in the order Bonjour, factory-name, then nearby; after deduplication
      // and removing known hosts, at most 64 remain.
      IPAddress[] neighbours = [.. targets.Distinct().Where(ip => !identified.Contains(ip)).Take(64)];

      // Holds distinct interface indexes: those where any query was sent, plus those whose subnet
      // contains a confirmed neighbour.
      var working = new HashSet<int>();
      for (var i = 0; i < multicast.Length; i++)
         if (collected[i].Sent || bonjour[i].Sent || windows[i].Sent) working.Add(multicast[i].Index);

      foreach (var group in neighbours.Chunk(8))
      {
         ct.ThrowIfCancellationRequested();
         var verified = await Task.WhenAll(group.Select(ip => SynologyDiscoveryNeighbors.ConfirmAsync(http, ip, ct)))
                                  .ConfigureAwait(false);
         // A confirmed neighbour marks every interface whose subnet contains it, including
         // interfaces without multicast.
         for (var i = 0; i < verified.Length; i++)
         {
            if (verified[i] is null) continue;
            found.Add(verified[i]!);
            foreach (var device in interfaces)
               if (SameSubnet(group[i], device.Address.Address, device.Address.PrefixLength))
                  working.Add(device.Index);
         }
      }
      // Sorting by SuggestedPort before DistinctBy keeps, for each host, the entry with the lowest
      // value; survivors are then ordered by name, ignoring case.
      return new SynologyDiscoveryResult([.. found
          .OrderBy(d => d.SuggestedPort)
          .DistinctBy(d => new Uri(d.Address).Host)
          .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)], working.Count);
   }
}
