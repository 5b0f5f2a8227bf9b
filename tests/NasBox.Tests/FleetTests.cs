using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DsmStandIn;

namespace NasDesk.Tests;

// The fleet as WidgetWindow joins it: saved accounts (NasAccounts.Login/Select save under Settings.Folder), their
// cards read by NasFleetMonitor, and FleetHealthReader. Two stand-ins serve as two NAS units.
[Collection(nameof(DataFolder))]
public class FleetTests
{
    /// <summary>
    /// Shorthand so every call below can pass "None" as its cancellation token.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    // As ConnectionWindow signs in: the first NAS, then a second one added, which moves the first into the saved list.
    private static Settings SignInToBoth(DsmClient first, string firstPin, DsmClient second, string secondPin, Action<Settings> onFirst)
    {
        // RememberSession is off, so the sessions passed here are the only ones the accounts hold.
        var settings = new Settings { RememberSession = false };
        // The first sign-in passes null as the previous session, so nothing is moved into the
        // saved list.
        NasAccounts.Login(settings, first.Session!, firstPin, false, null!);
        // Runs while the first NAS is still active, so anything set here travels with it into the
        // saved list.
        onFirst(settings);
        // Passing the first session as the previous one moves the first NAS into OtherNas, keeping
        // that session held.
        NasAccounts.Login(settings, second.Session!, secondPin, false, first.Session!);
        return settings;
    }

    [Fact]
    public async Task ASavedNasCardReadsCpuMemoryAndHostnameWithItsOwnPinAndHeldSession()
    {
        // The DataFolder is disposed at the end of the test; the xUnit collection keeps tests that
        // share it from running in parallel.
        using var folder = new DataFolder();
        await using var first = await StandInDsm.StartAsync();
        await using var second = await StandInDsm.StartAsync();
        using var a = await SignedIn(first);
        using var b = await SignedIn(second);
        // Each NAS's certificate fingerprint serves as its pin.
        var settings = SignInToBoth(a, first.Fingerprint, b, second.Fingerprint, _ => { });

        // After two sign-ins, exactly one unit is saved: the first.
        var saved = Assert.Single(settings.OtherNas);
        Assert.Equal((first.Address.AbsoluteUri, first.Fingerprint, a.Session), (saved.Address, saved.Fingerprint, saved.GetSession()));
        var card = await NasFleetMonitor.ReadAsync(saved, None);
        Assert.Equal((FleetState.Measured, 7d, 38d, "nasbox"), (card.State, card.Cpu, card.Memory, card.Hostname));
        // The active NAS, captured from the settings with its own session, reads as Measured too.
        Assert.Equal(FleetState.Measured, (await NasFleetMonitor.ReadAsync(NasAccount.Capture(settings, b.Session), None)).State);
    }

    [Fact]
    public async Task AWrongPinAStoppedNasAndNoSessionGiveTheirFleetStates()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var gone = await StandInDsm.StartAsync();
        var stopped = new NasAccount(gone.Address.AbsoluteUri, gone.User, gone.Fingerprint);
        await gone.DisposeAsync();
        // This account holds a live session, so only the changed field decides each result below.
        var account = new NasAccount(nas.Address.AbsoluteUri, nas.User, nas.Fingerprint) { TemporarySession = client.Session };

        // A pin from another server does not match this certificate, which reads as Unreachable.
        Assert.Equal(FleetState.Unreachable, (await NasFleetMonitor.ReadAsync(account with { Fingerprint = stopped.Fingerprint }, None)).State);
        Assert.Equal(FleetState.Unreachable, (await NasFleetMonitor.ReadAsync(stopped, None)).State);
        // With no held session and none remembered, the read gives NoResponse and no CPU figure.
        var unsigned = await NasFleetMonitor.ReadAsync(account with { TemporarySession = null, RememberSession = false }, None);
        Assert.Equal((FleetState.NoResponse, null), (unsigned.State, unsigned.Cpu));
    }

    [Fact]
    public async Task SwitchingBetweenSavedUnitsKeepsEachOnesOwnSettingsAndLeavesTheOtherSessionHeld()
    {
        using var folder = new DataFolder();
        await using var first = await StandInDsm.StartAsync();
        await using var second = await StandInDsm.StartAsync();
        using var a = await SignedIn(first);
        using var b = await SignedIn(second);
        // The first unit gets its own local host and announced update before the second sign-in
        // moves it away.
        var settings = SignInToBoth(a, first.Fingerprint, b, second.Fingerprint, s => (s.LocalFileHost, s.AnnouncedUpdates) = ("NAS-A", ["dsm-a"]));
        // The active settings start empty for the second unit instead of inheriting the first
        // unit's values.
        Assert.Equal(("", 0), (settings.LocalFileHost, settings.AnnouncedUpdates.Length));
        // Set on the active unit, so Select must carry this value into the saved entry for the
        // second NAS.
        settings.LocalFileHost = "NAS-B";

        // Select swaps the chosen saved unit in and saves the current one, with b's session, in
        // its place.
        NasAccounts.Select(settings, settings.OtherNas[0], b.Session!);
        Assert.Equal((first.Address.AbsoluteUri, first.Fingerprint, "NAS-A", "dsm-a"),
            (settings.Address, settings.Fingerprint, settings.LocalFileHost, Assert.Single(settings.AnnouncedUpdates)));
        var left = Assert.Single(settings.OtherNas);
        Assert.Equal((second.Address.AbsoluteUri, "NAS-B", b.Session), (left.Address, left.LocalFileHost, left.GetSession()));
        // Loading from disk shows the swap was saved, with each unit keeping its own host.
        var loaded = Settings.Load();
        Assert.Equal(("NAS-A", "NAS-B"), (loaded.LocalFileHost, Assert.Single(loaded.OtherNas).LocalFileHost));
    }

    [Fact]
    public async Task FleetHealthReadsBackupsDsmAndPackageUpdates()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        // The delegate picks, for each API, the highest version the client's profile allows.
        var health = await new FleetHealthReader(client, api => client.ProfileFor(api).Maximum).ReadAsync(None);

        Assert.Equal((FleetHealthState.Ready, FleetHealthState.Ready, true, "7.2.2-72806"),
            (health.BackupsState, health.DsmState, health.DsmAvailable, health.DsmVersion));
        Assert.Equal(["Photos to USB", "Documents to C2"], health.Backups.Select(b => b.Job.Name));
        Assert.All(health.Backups, b => Assert.Equal(FleetHealthState.Ready, b.State));
        // The failed job's last success comes from its status read; the list gave none.
        Assert.Equal(("fail", DateTime.Today.AddDays(-2).AddHours(-2)), (health.Backups[1].Job.Result, health.Backups[1].Job.LastSuccess));
        // All three installed packages were compared, and one of them has an update.
        Assert.Equal((FleetHealthState.Ready, 3, 3), (health.PackagesState, health.Installed, health.Compared));
        Assert.Equal("SynologyPhotos", Assert.Single(health.Updates).Id);
    }

    [Fact]
    public async Task FleetHealthGivesDeniedUnsupportedAndUnavailableButAnExpiredSessionThrows()
    {
        await using var viewer = await StandInDsm.StartAsync(user: "viewer");
        using var limited = await SignedIn(viewer);
        // The viewer account has no access to backups, so that part reads Denied; giving no
        // version for the upgrade API makes DSM read Unsupported.
        var health = await new FleetHealthReader(limited,
            api => api == "SYNO.Core.Upgrade.Server" ? null : limited.ProfileFor(api).Maximum).ReadAsync(None);
        Assert.Equal((FleetHealthState.Denied, FleetHealthState.Unsupported, FleetHealthState.Ready),
            (health.BackupsState, health.DsmState, health.PackagesState));

        // A NAS slower than the reader's deadline: every part ends Unavailable.
        foreach (var (api, method) in new[] { ("SYNO.Backup.Task", "list"), ("SYNO.Core.Upgrade.Server", "check"),
                     ("SYNO.Core.Package", "list"), ("SYNO.Core.Package.Server", "list") })
            viewer.On(api, method, _ => { Thread.Sleep(3000); return null; });
        var late = await new FleetHealthReader(limited, api => limited.ProfileFor(api).Maximum, TimeSpan.FromMilliseconds(200)).ReadAsync(None);
        Assert.Equal((FleetHealthState.Unavailable, FleetHealthState.Unavailable, FleetHealthState.Unavailable),
            (late.BackupsState, late.DsmState, late.PackagesState));

        // Replacing the sid makes every call fail as expired, and the reader throws this case
        // instead of turning it into a state.
        limited.Session = limited.Session! with { Sid = "expired" };
        var expired = await Assert.ThrowsAsync<DsmException>(() => new FleetHealthReader(limited, api => limited.ProfileFor(api).Maximum).ReadAsync(None));
        Assert.True(expired.SessionExpired);
    }
}

// LAN discovery: each route's reply parsed from bytes made here, and the neighbour route's query.cgi confirmation
// against a stand-in on 127.0.0.1. Nothing is sent to a multicast group. Every address found must be one sign-in takes.
public class DiscoveryTests
{
    /// <summary>
    /// Every reply below claims to come from 127.0.0.1.
    /// </summary>
    private static readonly IPAddress Sender = IPAddress.Loopback;

    [Fact]
    public async Task AnSsdpReplyLeadsToADescriptionThatNamesTheNas()
    {
        // The location's host matches the sender, so it is kept.
        var location = SynologyDiscovery.ParseLocation(
            "HTTP/1.1 200 OK\r\nLOCATION: http://127.0.0.1:5000/description.xml\r\nST: urn:schemas-upnp-org:device:Basic:1\r\n\r\n", Sender);
        Assert.Equal("http://127.0.0.1:5000/description.xml", location?.AbsoluteUri);
        Assert.Null(SynologyDiscovery.ParseLocation(
            "HTTP/1.1 200 OK\r\nLOCATION: http://127.0.0.2:5000/description.xml\r\nST: urn:schemas-upnp-org:device:Basic:1\r\n\r\n", Sender));

        // Builds a UPnP description document in memory, with an optional presentationURL element.
        static MemoryStream Description(string presentation) => new(Encoding.UTF8.GetBytes(
            "<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>" +
            "<friendlyName>DiskStation (DS920+)</friendlyName><manufacturer>Synology</manufacturer>" +
            $"<modelDescription>Synology NAS</modelDescription>{presentation}</device></root>"));
        // A presentationURL gives the address with its trailing slash dropped, and SuggestedPort
        // is false.
        Assert.Equal(new SynologyDiscoveryItem("DiskStation (DS920+)", "https://127.0.0.1:5443", false),
            SynologyDiscovery.ParseDescription(Description("<presentationURL>https://127.0.0.1:5443/</presentationURL>"), Sender));
        // Without presentationURL, the address falls back to https on port 5001 with SuggestedPort
        // true.
        var suggested = SynologyDiscovery.ParseDescription(Description(""), Sender)!;
        Assert.Equal(("https://127.0.0.1:5001", true), (suggested.Address, suggested.SuggestedPort));
        // The address found must be one that sign-in accepts.
        Assert.NotNull(DsmClient.ReadAddress(suggested.Address));

        // A responder that refuses the description's fetch gives nothing, and the other devices found stay.
        var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 gets a free port, and stopping at once leaves nothing listening there,
        // so the fetch is refused.
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var http = new HttpClient();
        // The refused fetch gives null instead of throwing.
        Assert.Null(await SynologyDiscovery.ReadDocumentAsync(http, new(HttpMethod.Get, $"http://127.0.0.1:{port}/description.xml"), CancellationToken.None));
    }

    [Fact]
    public void AnMdnsAnswerGivesTheServiceWithItsSecurePort()
    {
        const ushort id = 0x4a21;
        // The secure_admin_port entry in the TXT record sets the port of the address.
        byte[] packet = MdnsAnswer(id, "vendor=Synology", "model=DS920+", "secure_admin_port=5443");
        // The name comes from the instance label, and the host from the sender.
        Assert.Equal([new SynologyDiscoveryItem("DiskStation", "https://127.0.0.1:5443", false)], SynologyDiscoveryBonjour.Parse(packet, id, Sender));
        // An answer with a different query id is ignored.
        Assert.Empty(SynologyDiscoveryBonjour.Parse(packet, (ushort)(id + 1), Sender));
        // An answer whose A record does not match the sender is ignored.
        Assert.Empty(SynologyDiscoveryBonjour.Parse(packet, id, IPAddress.Parse("127.0.0.2")));
        // A vendor other than Synology is ignored.
        Assert.Empty(SynologyDiscoveryBonjour.Parse(MdnsAnswer(id, "vendor=Other", "model=DS920+"), id, Sender));
    }

    [Fact]
    public void AWsDiscoveryMatchLeadsToMetadataThatNamesTheNas()
    {
        const string uuid = "6f1c3e2a-1b2c-4d5e-8f90-a1b2c3d4e5f6";
        string Envelope(string relatesTo, string body) =>
            "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:x=\"http://schemas.xmlsoap.org/ws/2004/09/mex\" " +
            $"xmlns:p=\"http://schemas.xmlsoap.org/ws/2006/02/devprof\"><s:Header><a:RelatesTo>{relatesTo}</a:RelatesTo></s:Header><s:Body>{body}</s:Body></s:Envelope>";
        // A ProbeMatches envelope whose RelatesTo is urn:uuid:probe, with one endpoint and its
        // metadata address.
        byte[] matches = Encoding.UTF8.GetBytes(Envelope("urn:uuid:probe", "<d:ProbeMatches><d:ProbeMatch><a:EndpointReference>" +
            $"<a:Address>urn:uuid:{uuid}</a:Address></a:EndpointReference><d:XAddrs>http://127.0.0.1:5357/{uuid}</d:XAddrs></d:ProbeMatch></d:ProbeMatches>"));
        // The reply keeps the sender, the XAddrs URI and the endpoint address.
        Assert.Equal(new SynologyDiscoveryWindows.Reply(Sender, new Uri($"http://127.0.0.1:5357/{uuid}"), $"urn:uuid:{uuid}"),
            Assert.Single(SynologyDiscoveryWindows.ParseMatches(matches, Sender, "urn:uuid:probe")));
        // A reply related to another probe id is dropped.
        Assert.Empty(SynologyDiscoveryWindows.ParseMatches(matches, Sender, "urn:uuid:other"));

        var metadata = XDocument.Parse(Envelope("urn:uuid:get", "<x:Metadata><x:MetadataSection><p:ThisModel><p:Manufacturer>Synology Inc.</p:Manufacturer>" +
            "<p:ModelName>DS920+</p:ModelName></p:ThisModel></x:MetadataSection><x:MetadataSection><p:ThisDevice>" +
            "<p:FriendlyName>DiskStation</p:FriendlyName></p:ThisDevice></x:MetadataSection></x:Metadata>"));
        var item = SynologyDiscoveryWindows.ParseMetadata(metadata, Sender, "urn:uuid:get");
        // The friendly name comes from ThisDevice, and the address falls back to port 5001 with
        // SuggestedPort true.
        Assert.Equal(new SynologyDiscoveryItem("DiskStation", "https://127.0.0.1:5001", true), item);
    }

    [Fact]
    public async Task ANeighbourIsConfirmedByItsQueryCgiAndHandedOnAsAnHttpsAddress()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var forward = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.GetCertHashString(HashAlgorithmName.SHA256) == nas.Fingerprint,
        });
        // DSM's plain-HTTP port on 127.0.0.1: each GET query.cgi is answered by the stand-in's catalogue, with its length.
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:5000/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes GetContextAsync throw, which ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                var query = context.Request.QueryString;
                var reply = await forward.PostAsync(new Uri(nas.Address, "webapi/query.cgi"),
                    new FormUrlEncodedContent(query.AllKeys.OfType<string>().ToDictionary(key => key, key => query[key]!)));
                var body = await reply.Content.ReadAsByteArrayAsync();
                // The response length is set before writing, so the reply carries a length.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        using var http = new HttpClient();
        (await http.GetAsync("http://127.0.0.1:5000/webapi/query.cgi?api=SYNO.API.Info&version=1&method=query&query=all")).Dispose(); // warm up: the check allows one second

        var found = await SynologyDiscoveryNeighbors.ConfirmAsync(http, IPAddress.Loopback, CancellationToken.None);
        // The neighbour is named by its address, which becomes an https address on port 5001.
        Assert.Equal(new SynologyDiscoveryItem("127.0.0.1", "https://127.0.0.1:5001", true), found);
        Assert.NotNull(DsmClient.ReadAddress(found!.Address));
        // A catalogue with only SYNO.API.Auth does not count as DSM.
        Assert.False(SynologyDiscoveryNeighbors.IsDsmCatalog(System.Text.Json.JsonDocument.Parse(
            """{"success":true,"data":{"SYNO.API.Auth":{"path":"auth.cgi","minVersion":1,"maxVersion":7}}}""").RootElement));
        // Stops the listener first so the serving loop ends, then awaits it.
        listener.Stop();
        await serving;
    }

    // A DNS response with the id: PTR for the service, then SRV, TXT and A records of its instance.
    private static byte[] MdnsAnswer(ushort id, params string[] txt)
    {
        // DNS header: the id in two big-endian bytes, the flags, no questions, four answers, and
        // no authority or additional records.
        var bytes = new List<byte> { (byte)(id >> 8), (byte)id, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0 };
        // Encodes a name as length-prefixed labels ending in a zero byte.
        static byte[] Name(string name) => [.. name.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(Encoding.UTF8.GetBytes(label))), 0];
        void Record(string owner, int type, byte[] data)
        {
            bytes.AddRange(Name(owner));
            // Type, class 1, a TTL of 120 seconds and the big-endian data length come before the
            // data.
            bytes.AddRange([0, (byte)type, 0, 1, 0, 0, 0, 120, (byte)(data.Length >> 8), (byte)data.Length]);
            bytes.AddRange(data);
        }
        const string instance = "DiskStation._http._tcp.local";
        Record("_http._tcp.local", 12, Name(instance));
        // The SRV data holds zero priority and zero weight, then a two-byte port and the target
        // name.
        Record(instance, 33, [0, 0, 0, 0, 0x13, 0x88, .. Name("diskstation.local")]);
        // Each TXT string is prefixed with its length in bytes.
        Record(instance, 16, [.. txt.SelectMany(entry => new[] { (byte)entry.Length }.Concat(Encoding.UTF8.GetBytes(entry)))]);
        Record("diskstation.local", 1, [127, 0, 0, 1]);
        return [.. bytes];
    }
}
