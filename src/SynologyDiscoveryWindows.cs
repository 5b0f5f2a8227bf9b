/*
 * Runs WS-Discovery on one local interface and reads each device's metadata. ListenAsync
 * multicasts a SOAP Probe and collects ProbeMatch replies through ParseMatches and ReadMatch,
 * keyed by metadata URI. ReadAsync then posts a WS-Transfer Get to each reply's metadata URI, and
 * ParseMetadata filters the answer by manufacturer and model and turns it into an item pointing at
 * port 5001 on the sender. Each exchange uses a fresh message ID, and a reply counts only when its
 * RelatesTo equals that ID. Input is capped at 32 KB per packet, 32 matches, 8 XAddrs per match,
 * 100 packets and 3.2 seconds.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace NasDesk;
/// <summary>
/// Discovery only. Communication with a selected device remains HTTPS/DSM.
/// </summary>
public static class SynologyDiscoveryWindows
{
 static readonly XNamespace Soap="http://www.w3.org/2003/05/soap-envelope";
 static readonly XNamespace Addressing="http://schemas.xmlsoap.org/ws/2004/08/addressing";
 static readonly XNamespace Discovery="http://schemas.xmlsoap.org/ws/2005/04/discovery";
 static readonly XNamespace Profile="http://schemas.xmlsoap.org/ws/2006/02/devprof";
 static readonly XNamespace Exchange="http://schemas.xmlsoap.org/ws/2004/09/mex";
 /// <summary>
 /// The standard WS-Discovery multicast group and port.
 /// </summary>
 static readonly IPEndPoint Group=new(IPAddress.Parse("239.255.255.250"),3702);
 const string Get="http://schemas.xmlsoap.org/ws/2004/09/transfer/Get";
 /// <summary>
 /// A new ID for every message, which is how replies are tied back to their request.
 /// </summary>
 static string NewId()=>"urn:uuid:"+Guid.NewGuid().ToString("D");
 /// <summary>
 /// With probe true the body holds a Probe and there is no ReplyTo; with false the body is empty
 /// and ReplyTo names the anonymous role, as the Get request needs. The output is a single
 /// unindented line.
 /// </summary>
 static string Message(string id,string action,string to,bool probe)
 {
  var header=new XElement(Soap+"Header",new XElement(Addressing+"To",to),new XElement(Addressing+"Action",action),new XElement(Addressing+"MessageID",id));
  if(!probe)header.Add(new XElement(Addressing+"ReplyTo",new XElement(Addressing+"Address",Addressing.NamespaceName+"/role/anonymous")));
  var body=new XElement(Soap+"Body");if(probe)body.Add(new XElement(Discovery+"Probe"));
  return new XElement(Soap+"Envelope",new XAttribute(XNamespace.Xmlns+"s",Soap.NamespaceName),new XAttribute(XNamespace.Xmlns+"a",Addressing.NamespaceName),new XAttribute(XNamespace.Xmlns+"d",Discovery.NamespaceName),header,body).ToString(SaveOptions.DisableFormatting);
 }
 public sealed record Reply(IPAddress Sender,Uri Metadata,string Endpoint);
 /// <summary>Parses at most 32 distinct metadata candidates from one bounded reply.</summary>
 public static Reply[] ParseMatches(byte[] packet,IPAddress sender,string messageId)
 {
  // The size limit of 32*1024, or 32768 bytes, is checked before any parsing, and malformed XML
  // yields no replies.
  if(packet.Length>32*1024)return[];XDocument doc;
  try{using var stream=new MemoryStream(packet,false);doc=SynologyDiscovery.ParseXml(stream);}catch(XmlException){return[];}
  // Replies whose RelatesTo differs from this probe's ID are dropped, so stale or foreign answers
  // are ignored.
  if(doc.Root?.Name!=Soap+"Envelope"||doc.Root.Element(Soap+"Header")?.Element(Addressing+"RelatesTo")?.Value!=messageId)return[];
  // Take(32) applies before validation, so at most 32 ProbeMatch elements are examined even when
  // fewer prove valid. Duplicates of a metadata URI keep the first entry, and a missing Body or
  // ProbeMatches yields an empty array.
  return doc.Root.Element(Soap+"Body")?.Element(Discovery+"ProbeMatches")?.Elements(Discovery+"ProbeMatch").Take(32).Select(match=>ReadMatch(match,sender)).OfType<Reply>().DistinctBy(reply=>reply.Metadata).ToArray()??[];
 }
 /// <summary>Returns the first valid candidate from a bounded reply.</summary>
 public static Reply? ParseMatch(byte[] packet,IPAddress sender,string messageId)=>ParseMatches(packet,sender,messageId).FirstOrDefault();
 /// <summary>
 /// The endpoint must be "urn:uuid:" or "uuid:" followed by a D-format GUID, with the prefix sliced
 /// off at index 9 or 5. Any other form parses an empty string and fails.
 /// </summary>
 static Reply? ReadMatch(XElement match,IPAddress sender)
 {
  var endpoint=match.Element(Addressing+"EndpointReference")?.Element(Addressing+"Address")?.Value.Trim();
  if(endpoint==null)return null;Guid uuid;
  if(!Guid.TryParseExact(endpoint.StartsWith("urn:uuid:",StringComparison.OrdinalIgnoreCase)?endpoint[9..]:endpoint.StartsWith("uuid:",StringComparison.OrdinalIgnoreCase)?endpoint[5..]:"","D",out uuid))return null;
  // A null separator splits XAddrs on whitespace, and only the first 8 entries are tried.
  foreach(var text in (match.Element(Discovery+"XAddrs")?.Value.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries)??[]).Take(8))
   if(Uri.TryCreate(text,UriKind.Absolute,out var candidate)&&candidate.Scheme=="http"&&candidate.Port==5357&&candidate.Query.Length==0&&candidate.Fragment.Length==0&&candidate.UserInfo.Length==0&&candidate.HostNameType is UriHostNameType.Dns or UriHostNameType.IPv4&&(!IPAddress.TryParse(candidate.Host,out var address)||address.Equals(sender))&&Guid.TryParseExact(candidate.AbsolutePath.Trim('/'),"D",out var path)&&path==uuid)
    return new(sender,new UriBuilder("http",sender.ToString(),5357,"/"+path.ToString("D")).Uri,endpoint);
  return null;
 }
 /// <summary>
 /// Sent is returned separately, so a failed send can be told apart from a probe that drew no
 /// answers.
 /// </summary>
 internal static async Task<(bool Sent,Reply[] Replies)> ListenAsync(UnicastIPAddressInformation local,CancellationToken ct)
 {
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(3200);
  var id=NewId();var probe=Encoding.UTF8.GetBytes(Message(id,Discovery.NamespaceName+"/Probe","urn:schemas-xmlsoap-org:ws:2005:04:discovery",true));
  var replies=new Dictionary<Uri,Reply>();var sent=false;
  try
  {
   // Port 0 gives an ephemeral port on this interface's address, and unicast replies come back to
   // this socket.
   using var udp=new UdpClient(new IPEndPoint(local.Address,0));
   udp.Client.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastInterface,local.Address.GetAddressBytes());
   // A TTL of 1 keeps the probe on the local link.
   udp.Client.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastTimeToLive,1);
   await udp.SendAsync(probe,Group,deadline.Token).ConfigureAwait(false);sent=true;
   // The loop ends after 100 packets, after 32 replies, or when the deadline cancels ReceiveAsync.
   for(var count=0;count<100&&replies.Count<32;count++)
   {
    var packet=await udp.ReceiveAsync(deadline.Token).ConfigureAwait(false);var sender=packet.RemoteEndPoint.Address;
    // Replies from outside the interface's subnet are skipped.
    if(!SynologyDiscovery.SameSubnet(sender,local.Address,local.PrefixLength))continue;
    // TryAdd keeps the first reply per metadata URI, and the inner check stops a single packet
    // from pushing the total past 32.
    foreach(var reply in ParseMatches(packet.Buffer,sender,id)){if(replies.Count<32)replies.TryAdd(reply.Metadata,reply);}
   }
  }
  catch(OperationCanceledException)when(!ct.IsCancellationRequested){}catch(SocketException){}
  // When the 3200 ms deadline expires, or a socket error occurs, the replies gathered so far are
  // returned; cancellation of the caller's token propagates instead.
  return(sent,replies.Values.ToArray());
 }
 /// <summary>
 /// The first ThisModel across all sections is used. The manufacturer must match one of three
 /// accepted spellings, ignoring case, and the model name must contain one of two series names,
 /// equal a generic NAS name, or pass IsNasModelNumber.
 /// </summary>
 public static SynologyDiscoveryItem? ParseMetadata(XDocument doc,IPAddress sender,string messageId)
 {
  if(doc.Root?.Name!=Soap+"Envelope"||doc.Root.Element(Soap+"Header")?.Element(Addressing+"RelatesTo")?.Value!=messageId)return null;
  var sections=doc.Root.Element(Soap+"Body")?.Element(Exchange+"Metadata")?.Elements(Exchange+"MetadataSection").ToArray()??[];
  var model=sections.Select(section=>section.Element(Profile+"ThisModel")).FirstOrDefault(m=>m!=null);
  var manufacturer=model?.Element(Profile+"Manufacturer")?.Value.Trim();var modelName=model?.Element(Profile+"ModelName")?.Value.Trim()??"";
  if(!new[]{"Synology","Synology Inc","Synology Inc."}.Contains(manufacturer,StringComparer.OrdinalIgnoreCase)||(!modelName.Contains("DiskStation",StringComparison.OrdinalIgnoreCase)&&!modelName.Contains("RackStation",StringComparison.OrdinalIgnoreCase)&&!modelName.Equals("Synology NAS",StringComparison.OrdinalIgnoreCase)&&!SynologyDiscovery.IsNasModelNumber(modelName)))return null;
  // A device can advertise a friendly host name, but discovery itself must never perform
  // a reverse-DNS lookup of an arbitrary multicast sender.
  var host=sections.Select(section=>section.Element(Profile+"ThisDevice")?.Element(Profile+"FriendlyName")?.Value.Trim()).FirstOrDefault(n=>!string.IsNullOrWhiteSpace(n));
  // A friendly name that is missing, longer than 160 characters, or contains control or Unicode
  // format characters is replaced with the sender's address text.
  if(host==null||host.Length>160||host.Any(c=>char.IsControl(c)||CharUnicodeInfo.GetUnicodeCategory(c)==UnicodeCategory.Format))host=sender.ToString();
  return new(host,new UriBuilder("https",sender.ToString(),5001).Uri.GetLeftPart(UriPartial.Authority),true);
 }
 /// <summary>
 /// The Get is posted to the checked metadata URI, with the device endpoint in the To header and a
 /// new ID that ParseMetadata checks; a null document yields null.
 /// </summary>
 internal static async Task<SynologyDiscoveryItem?> ReadAsync(HttpClient http,Reply reply,CancellationToken ct)
 {
  var id=NewId();using var request=new HttpRequestMessage(HttpMethod.Post,reply.Metadata){Content=new StringContent(Message(id,Get,reply.Endpoint,false),Encoding.UTF8,"application/soap+xml")};
  var doc=await SynologyDiscovery.ReadDocumentAsync(http,request,ct).ConfigureAwait(false);return doc==null?null:ParseMetadata(doc,reply.Sender,id);
 }
}
