using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace NasDesk;

// Client for the DSM WebAPI. Ordinary calls go through PostAsync(); file transfers build their own
// requests. The reference NAS speaks HTTPS with a self-signed certificate, so transport trust is the
// pinned certificate itself; nothing is trusted merely because it chains to an operating-system root.
// Plain HTTP is refused outright, otherwise the password travels in clear text.
public sealed partial class DsmClient : IDisposable, IAsyncDisposable, IDsmOperations
{
    private readonly HttpClient http;
    private readonly Dictionary<string, JsonElement> apis = [];
    private Session? session;

    public Uri Address { get; }

    internal static Uri? ReadAddress(string? text)
    {
        var candidate = text?.Trim().TrimEnd('/');
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 ||
            uri.Fragment.Length > 0 ||
            uri.AbsolutePath != "/")
        {
            return null;
        }

        return uri;
    }

    public static Uri ValidateAddress(string? text) =>
        ReadAddress(text) ?? throw new DsmException(UiText.Get("Connection.InvalidAddress"));

    private readonly object profileLock = new();
    private readonly Dictionary<string, ApiObservation> profile = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ApiObservation> verifiedChanges = new(StringComparer.Ordinal);

    public Session? Session
    {
        get => session;
        set
        {
            // The client outlives sessions so the live console can reuse one diagnostic profile.
            // Coordinating the clear prevents a reply from an old credential becoming the new one.
            lock (profileLock)
            {
                session = value;
                profile.Clear();
                verifiedChanges.Clear();
            }
        }
    }

    public DsmClient(string address, string fingerprint)
    {
        Address = ValidateAddress(address);

        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            // TLS proves possession of the pinned certificate and adds no authority of its own;
            // account policy and privileges remain DSM's responsibility.
            //
            // The certificate's own validity window is a fact about the certificate, not about
            // whether the endpoint is the intended one, which the fingerprint already establishes.
            // It is checked anyway: a certificate that is not yet valid cannot legitimately be
            // presented, and one that has lapsed belongs to DSM's own renewal workflow rather than
            // this one. Neither is a substitute for the fingerprint.
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert is not null &&
                cert.NotBefore.ToUniversalTime() <= DateTime.UtcNow &&
                cert.NotAfter.ToUniversalTime() >= DateTime.UtcNow &&
                fingerprint.Length > 0 &&
                string.Equals(cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256),
                              fingerprint, StringComparison.OrdinalIgnoreCase),
        };

        http = new(handler)
        {
            BaseAddress = Address,
            // A transfer may run for a long time; the operation's own cancellation is the deadline.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ProductInfo.UserAgent);
    }

    // Connects and reports what the endpoint offers, without trusting it. Certificate acceptance is
    // decided by the caller from the fingerprint alone, before any credential is sent. The deadline
    // bounds the name lookup as well as the handshake: an unanswered DNS query has no time of its
    // own and would otherwise hold an attempt open indefinitely.
    public static async Task<CertificateInfo> InspectCertificateAsync(string address, CancellationToken ct)
    {
        var uri = ValidateAddress(address);

        CertificateInfo? observed = null;
        using var tcp = new System.Net.Sockets.TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await tcp.ConnectAsync(uri.Host, uri.Port, timeout.Token);
        // This callback accepts every certificate. It only records what was presented, and the
        // fingerprint decision is left to the caller.
        using var ssl = new System.Net.Security.SslStream(tcp.GetStream(), false, (_, cert, _, errors) =>
        {
            if (cert is null)
            {
                return false;
            }

            // The recorded fields are read from a copy made from the raw bytes, not from the
            // callback's certificate object.
            using var x509 = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
            observed = new CertificateInfo(x509.Subject, x509.Issuer, x509.NotAfter,
                x509.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256), errors.ToString());
            // Inspection only retrieves the certificate. No credential leaves this machine here.
            return true;
        });

        await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = uri.Host }, timeout.Token);
        // If the handshake finished without the callback ever seeing a certificate, nothing is
        // returned.
        return observed ?? throw new System.Security.Authentication.AuthenticationException(
            DesktopText.Get("DsmClient.CertificateMissing"));
    }

    // Asks the NAS which interfaces exist. Every later call depends on this: paths and maximum
    // versions are chosen here, never guessed.
    public async Task DiscoverAsync(CancellationToken ct)
    {
        var document = await PostAsync("query.cgi", new()
        {
            ["api"] = "SYNO.API.Info",
            ["version"] = "1",
            ["method"] = "query",
            ["query"] = "all",
        }, authenticated: false, ct);

        // The catalogue is emptied before the reply is checked, so a malformed reply leaves no
        // interfaces known.
        apis.Clear();
        if (document.ValueKind != JsonValueKind.Object)
        {
            // A reply that is not an object is malformed input, not a service refusal.
            throw new JsonException();
        }

        foreach (var entry in document.EnumerateObject())
        {
            apis[entry.Name] = entry.Value.Clone();
        }

        if (!apis.ContainsKey("SYNO.API.Auth"))
        {
            throw new DsmException(DesktopText.Get("DsmClient.LoginApiMissing"));
        }
    }

    public async Task LoginAsync(string user, string password, string otp, CancellationToken ct)
    {
        var arguments = new Dictionary<string, string>
        {
            ["account"] = user,
            ["passwd"] = password,
            ["session"] = "NasDesk",
            ["format"] = "sid",
            ["enable_syno_token"] = "yes",
        };

        if (otp.Length > 0)
        {
            arguments["otp_code"] = otp;
        }

        // Version 6 is capped to the highest advertised version, and the call is refused if the
        // catalogue's minimum is above 6.
        var data = await CallAsync("SYNO.API.Auth", "login", 6, arguments, authenticated: false, ct);

        var sid = Json.Text(data, "sid");
        if (sid.Length == 0)
        {
            throw new DsmException(DesktopText.Get("DsmClient.LoginReturnedNoSession"));
        }

        // Assigning Session also clears the recorded profile, so results from the previous sign-in
        // do not carry over.
        Session = new(sid, Json.Text(data, "synotoken"), Address.AbsoluteUri, user);
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        // Signing out without a session sends nothing.
        if (Session is null)
        {
            return;
        }

        // The session is forgotten even if the logout call fails: the next sign-in must prove the
        // password again rather than resume.
        try
        {
            await CallAsync("SYNO.API.Auth", "logout", 6, new()
            {
                ["session"] = "NasDesk",
            }, authenticated: true, ct);
        }
        finally
        {
            Session = null;
        }
    }

    public Task<JsonElement> ReadAsync(string api, string method, int version, CancellationToken ct) =>
        CallAsync(api, method, version, [], authenticated: true, ct);

    /// <summary>
    /// int.MaxValue always resolves to the advertised maximum. The caller's dictionary is used as
    /// is and gains api, method, version and _sid entries.
    /// </summary>
    public Task<JsonElement> ReadLatestAsync(
        string api, string method, Dictionary<string, string>? arguments, CancellationToken ct) =>
        CallAsync(api, method, int.MaxValue, arguments ?? [], authenticated: true, ct);

    /// <summary>
    /// The arguments are copied because the call writes api, method, version and _sid into the
    /// dictionary it receives.
    /// </summary>
    public Task<JsonElement> RequestAsync(string api, string method, int version,
        Dictionary<string, string> arguments, CancellationToken ct) =>
        CallAsync(api, method, version, new(arguments), authenticated: true, ct);

    public Task<JsonElement> ReadDataAsync(string api, string method, ClientInterference interference,
        Dictionary<string, string> arguments, CancellationToken ct) =>
        ReadLatestAsync(api, method, arguments, ct);

    // Null arguments are left out; the additional fields DSM should include go as one JSON list.
    public Task<JsonElement> CallAsync(string api, int version, string method,
        Dictionary<string, string?> arguments, string[] additional, CancellationToken ct)
    {
        var sent = arguments.Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value!);
        if (additional.Length > 0)
        {
            sent["additional"] = JsonSerializer.Serialize(additional);
        }

        return CallAsync(api, method, version, sent, authenticated: true, ct);
    }

    /// <summary>
    /// A missing minVersion or maxVersion makes this false. For example, with min 1 and max 3,
    /// version 2 is supported and version 4 is not.
    /// </summary>
    public bool Supports(string api, int version) =>
        apis.TryGetValue(api, out var entry) &&
        Json.Number(entry, "minVersion") is { } minimum && version >= minimum &&
        Json.Number(entry, "maxVersion") is { } maximum && version <= maximum;

    internal bool UsesJsonArguments(string api) =>
        apis.TryGetValue(api, out var entry) && Json.Text(entry, "requestFormat") == "JSON";

    private async Task<JsonElement> CallAsync(string api, string method, int preferredVersion,
        Dictionary<string, string> arguments, bool authenticated, CancellationToken ct)
    {
        if (!apis.TryGetValue(api, out var info))
        {
            throw new DsmException(DesktopText.Format("DsmClient.ApiUnavailable", api));
        }

        // A missing bound counts as 1.
        var minimum = (int?)Json.Number(info, "minVersion") ?? 1;
        var maximum = (int?)Json.Number(info, "maxVersion") ?? 1;
        if (preferredVersion < minimum)
        {
            throw new DsmException(DesktopText.Format("DsmClient.ApiVersionUnsupported", api));
        }

        arguments["api"] = api;
        arguments["method"] = method;
        // A preferred version above the maximum is capped rather than refused. For example, min 1,
        // max 6 and preferred 7 sends "6".
        arguments["version"] = Math.Min(preferredVersion, maximum).ToString(CultureInfo.InvariantCulture);

        // The session is captured before the await, so a reply arriving after a sign-out or a new
        // sign-in is not recorded against the new session.
        var owner = Session;
        try
        {
            var data = await PostAsync(Json.Text(info, "path"), arguments, authenticated, ct);
            ObserveReply(owner, authenticated, api, method, null);
            return data;
        }
        catch (DsmException ex)
        {
            ObserveReply(owner, authenticated, api, method, ex.Code);
            throw;
        }
    }

    private async Task<JsonElement> PostAsync(string path, Dictionary<string, string> arguments,
        bool authenticated, CancellationToken ct)
    {
        // The path comes from the catalogue, and refusing anything that is not a simple relative
        // path keeps a malformed catalogue from escaping /webapi/ entirely.
        if (string.IsNullOrWhiteSpace(path) || path.Contains("..") ||
            path.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '/' or '_')) ||
            path.StartsWith('/'))
        {
            throw new DsmException(DesktopText.Get("DsmClient.InvalidApiPath"));
        }

        if (authenticated)
        {
            if (Session is null)
            {
                // Code 106 lets callers treat this like an expired session.
                throw new DsmException(DesktopText.Get("DsmClient.SignInToRead"), 106);
            }

            arguments["_sid"] = Session.Sid;
        }

        // Package installation and removal can take several minutes, so they get a much longer
        // ceiling than an ordinary reply.
        var action = (arguments.GetValueOrDefault("api"), arguments.GetValueOrDefault("method"));
        // Install and upgrade count as long only when a "path" argument is present. Uninstall
        // always counts.
        var longAction = authenticated && (
            (action is ("SYNO.Core.Package.Installation", "install" or "upgrade") && arguments.ContainsKey("path")) ||
            action is ("SYNO.Core.Package.Uninstallation", "uninstall"));
        using var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The container list can be slow to assemble and gets a longer deadline than other replies.
        var listsContainers = authenticated &&
            arguments.GetValueOrDefault("api") == "SYNO.Docker.Container" &&
            arguments.GetValueOrDefault("method") == "list";
        requestLifetime.CancelAfter(longAction ? TimeSpan.FromMinutes(30) : TimeSpan.FromSeconds(listsContainers ? 45 : 12));
        // From here on, every await shares the same deadline, including reading the body.
        ct = requestLifetime.Token;

        // An explicit POST body keeps the password and session identifier out of the URL, where
        // proxies and logs would otherwise copy them.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/webapi/" + path)
        {
            Content = new FormUrlEncodedContent(arguments),
        };

        if (authenticated && Session?.Token.Length > 0)
        {
            // DSM rejects state-changing requests without this even when the sid cookie is present.
            request.Headers.TryAddWithoutValidation("X-SYNO-TOKEN", Session.Token);
        }

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

        // A redirect means the client was pointed somewhere unexpected; following it would re-send
        // the request, or the password, to a different place.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new DsmException(DesktopText.Get("DsmClient.Redirected"));
        }

        response.EnsureSuccessStatusCode();

        // The declared length is checked first, but it can be absent or wrong, so the bytes
        // actually received are counted against the same 8 MiB cap.
        if (response.Content.Headers.ContentLength > 8L * 1024 * 1024)
        {
            throw new DsmException(DesktopText.Get("DsmClient.ResponseTooLarge"));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (body.Length + read > 8L * 1024 * 1024)
            {
                throw new DsmException(DesktopText.Get("DsmClient.ResponseTooLarge"));
            }
            body.Write(chunk, 0, read);
        }

        // Nesting deeper than 64 levels fails to parse instead of being followed.
        using var document = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
        var root = document.RootElement;
        if (Json.Child(root, "success").ValueKind != JsonValueKind.True)
        {
            // A missing error code becomes 0. The first nested code found in "errors" is passed
            // along separately.
            var code = (int?)Json.Number(Json.Child(root, "error"), "code") ?? 0;
            var first = Json.Array(Json.Child(root, "error"), "errors").Select(e => Json.Number(e, "code")).FirstOrDefault(c => c is not null);
            throw new DsmException(ErrorText(code), code, (int?)first);
        }

        var data = Json.Child(root, "data");

        // Json.Child returns a default (None-kind) element when the member is absent, and cloning
        // that would throw. A reply with no data member is reported as a JSON null instead.
        return data.ValueKind == JsonValueKind.Undefined
            ? JsonSerializer.SerializeToElement<object?>(null)
            : data.Clone();
    }

    // DSM error codes that a person can act on, translated centrally so every caller agrees.
    public static string ErrorText(int code) => code switch
    {
        400 => DesktopText.Get("DsmClient.InvalidCredentials"),
        401 => DesktopText.Get("DsmClient.AccountDisabled"),
        402 => DesktopText.Get("DsmClient.ServiceDenied"),
        403 => DesktopText.Get("DsmClient.OneTimeCodeRequired"),
        404 => DesktopText.Get("DsmClient.OneTimeCodeRejected"),
        406 => DesktopText.Get("DsmClient.AdditionalAuthentication"),
        407 => DesktopText.Get("DsmClient.AccessBlocked"),
        105 => DesktopText.Get("DsmClient.MeasurementDenied"),
        106 or 107 or 119 => DesktopText.Get("DsmClient.SessionExpired"),
        _ => DesktopText.Format("DsmClient.ErrorCode", code),
    };

    public void Dispose() => http.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>A read that reports instead of throwing: Ok when DSM answered, Success when it said so, Root the whole reply.</summary>
    public sealed record Result(bool Ok, bool Success, FleetState? State, JsonElement Root);

    // Discovers the catalogue on first use and sends the session when there is one. A DSM refusal comes
    // back as a Result unless the read is required; a broken connection still throws.
    public async Task<Result> GetAsync(string api, int version, string method, bool required, CancellationToken ct)
    {
        try
        {
            // The catalogue is discovered once, when it is first empty. After that it is not
            // refreshed here.
            if (apis.Count == 0)
            {
                await DiscoverAsync(ct);
            }

            // Without a session, the read goes out unauthenticated.
            var data = await CallAsync(api, method, version, [], authenticated: Session is not null, ct);
            return new(true, true, FleetState.Measured, JsonSerializer.SerializeToElement(new { success = true, data }));
        }
        catch (DsmException error) when (!required)
        {
            return new(true, false, FleetState.NoResponse,
                JsonSerializer.SerializeToElement(new { success = false, error = new { code = error.Code } }));
        }
    }

    // Preview thumbnails are small renditions generated by DSM and fetched through FileStation.
    public async Task<PreviewPicture> ReadThumbnailAsync(string path, CancellationToken ct)
    {
        FileStation.ValidatePath(path, false);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        using var request = FileRequest("SYNO.FileStation.Thumb", "get", new()
        {
            ["path"] = JsonSerializer.Serialize(path),
            ["size"] = "medium",
        }, out var all);
        request.Content = new FormUrlEncodedContent(all);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // The 2 MiB limit is applied both to the declared length and to the bytes counted.
        if (response.Content.Headers.ContentLength > 2L * 1024 * 1024)
        {
            throw new InvalidDataException(FileToolsText.Get("ThumbnailFailed"));
        }

        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        byte[] chunk = new byte[8192];
        int received;

        // Reject before decoding so a hostile server cannot make the UI allocate unbounded memory.
        while ((received = await input.ReadAsync(chunk, deadline.Token)) > 0)
        {
            if (bytes.Length + received > 2L * 1024 * 1024)
            {
                throw new InvalidDataException(FileToolsText.Get("ThumbnailFailed"));
            }
            bytes.Write(chunk, 0, received);
        }
        return await ImagePreview.DecodeAsync(bytes.ToArray(), deadline.Token);
    }

    private HttpRequestMessage FileRequest(string api, string method, Dictionary<string, string> fields, out Dictionary<string, string> all)
    {
        if (Session is null)
        {
            throw new DsmException(DesktopText.Get("FileTransfer.SignInAgain"), 106);
        }
        // Every file request is pinned to version 2, so an API that does not advertise version 2
        // is refused.
        if (!Supports(api, 2))
        {
            throw new InvalidOperationException(DesktopText.Get("FileTransfer.UnsupportedTransfer"));
        }
        var path = Json.Text(apis[api], "path");
        if (path.Length == 0 || path.Contains("..") || path.StartsWith('/') ||
            path.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '/' or '_')))
        {
            throw new DsmException(DesktopText.Get("FileTransfer.InvalidApiPath"));
        }
        // The caller sets the content from all. It already carries _sid, and the token is added as
        // a header.
        all = new(fields) { ["api"] = api, ["version"] = "2", ["method"] = method, ["_sid"] = Session.Sid };
        var request = new HttpRequestMessage(HttpMethod.Post, "/webapi/" + path);
        if (Session.Token.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("X-SYNO-TOKEN", Session.Token);
        }
        return request;
    }

    public async Task DownloadFileAsync(string remotePath, string destination, bool overwrite, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        FileStation.ValidatePath(remotePath, false);
        var target = Path.GetFullPath(destination);
        // An existing file is refused early unless overwriting. Move checks the same rule again
        // when the download is done.
        if (File.Exists(target) && !overwrite)
        {
            throw new IOException(DesktopText.Get("FileTransfer.DestinationExists"));
        }
        // The random suffix and CreateNew ensure an existing file is never opened for writing. The
        // target only changes through the final Move.
        var temporary = target + ".nasdesk-" + Guid.NewGuid().ToString("N") + ".part";
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromHours(2));
        using var request = FileRequest("SYNO.FileStation.Download", "download", new()
        {
            ["path"] = JsonSerializer.Serialize(new[] { remotePath }),
            ["mode"] = "open",
        }, out var all);
        request.Content = new FormUrlEncodedContent(all);
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                throw new IOException(DesktopText.Get("FileTransfer.DownloadRedirect"));
            }
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                                                     FileShare.None, 65536, FileOptions.Asynchronous))
            {
                await CopyWithProgressAsync(input, output, response.Content.Headers.ContentLength, progress, deadline.Token);
                await output.FlushAsync(deadline.Token);
            }
            // The move happens only after the copy has checked the byte count against the declared
            // length.
            File.Move(temporary, target, overwrite);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this removes only
            // leftovers from failures.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private sealed class ProgressFileContent(Stream file, IProgress<TransferProgress>? progress) : HttpContent
    {
        /// <summary>
        /// Reporting the file length makes the part carry a Content-Length instead of chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = file.Length; return true; }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            CopyWithProgressAsync(file, stream, file.Length, progress, CancellationToken.None);
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct) =>
            CopyWithProgressAsync(file, stream, file.Length, progress, ct);
    }

    public Task UploadFileAsync(string localPath, string remoteFolder, bool overwrite, IProgress<TransferProgress>? progress, CancellationToken ct) =>
        UploadFileCoreAsync(localPath, remoteFolder, overwrite, progress, ct, null);
    /// <summary>
    /// A stream passed in as verified is read but not disposed here. Only a file this method opens
    /// itself is closed.
    /// </summary>
    internal async Task UploadFileCoreAsync(string localPath, string remoteFolder, bool overwrite, IProgress<TransferProgress>? progress, CancellationToken ct, FileStream? verified)
    {
        FileStation.ValidatePath(remoteFolder, false);
        // Only the leaf name is sent, and it is validated before any request is made.
        var leaf = FileStation.ValidateName(Path.GetFileName(localPath));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromHours(2));
        using var request = FileRequest("SYNO.FileStation.Upload", "upload", new()
        {
            ["path"] = remoteFolder,
            ["create_parents"] = "false",
        }, out var fields);

        // Call DSM's established multipart contract directly. Moving these parameters into a
        // different HTTP shape can make the WebAPI decoder stall until timeout.
        request.RequestUri = new(request.RequestUri!.OriginalString +
            "?api=SYNO.FileStation.Upload&version=2&method=upload&_sid=" + Uri.EscapeDataString(Session!.Sid), UriKind.Relative);
        // These fields already travel in the query string, so they are removed from the body to
        // avoid sending them twice.
        foreach (var reserved in new[] { "api", "version", "method", "_sid" })
        {
            fields.Remove(reserved);
        }
        if (overwrite)
        {
            fields["overwrite"] = "true";
        }
        using var multipart = new MultipartFormDataContent("NasDesk" + Guid.NewGuid().ToString("N"));

        // Part headers are written as UTF-8.
        multipart.HeaderEncodingSelector = (_, _) => Encoding.UTF8;
        var boundary = multipart.Headers.ContentType!.Parameters.Single(p => p.Name == "boundary");
        // Only the header's boundary parameter loses its quotes. The generated boundary is letters
        // and hex digits, so it needs no quoting.
        boundary.Value = boundary.Value!.Trim('"');

        foreach (var pair in fields)
        {
            // Text fields go without a Content-Type header, and the field name is quoted by hand.
            var part = new StringContent(pair.Value); part.Headers.ContentType = null;
            part.Headers.ContentDisposition = new("form-data") { Name = '"' + pair.Key + '"' };
            multipart.Add(part);
        }
        await using var file = verified is null ? new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous) : null;
        var source = verified ?? file!;
        using var filePart = new ProgressFileContent(source, progress);
        filePart.Headers.TryAddWithoutValidation("Content-Disposition",
                                                 $"form-data; name=\"file\"; filename=\"{leaf.Replace("\"", "%22")}\"");

        filePart.Headers.ContentType = new("application/octet-stream");
        multipart.Add(filePart);
        request.Content = multipart;
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // A redirect means the upload was pointed somewhere unexpected.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new IOException(DesktopText.Get("FileTransfer.UploadRedirect"));
        }
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var body = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(chunk, deadline.Token)) > 0)
        {
            // The upload reply is an envelope, so it is capped at 1 MiB.
            if (body.Length + read > 1024L * 1024)
            {
                throw new IOException(DesktopText.Get("FileTransfer.UploadResponseTooLarge"));
            }
            body.Write(chunk, 0, read);
        }
        using var envelope = JsonDocument.Parse(body.ToArray());
        // A reply that is missing "success" counts as a failure, and its code defaults to 0.
        if (ExtrasReader.Boolean(envelope.RootElement, "success") != true)
        {
            var code = (int?)Json.Number(Json.Child(envelope.RootElement, "error"), "code") ?? 0;
            throw new DsmException(
                DesktopText.Format("FileTransfer.UploadRejected", code), code);
        }
    }

    private static async Task CopyWithProgressAsync(Stream input, Stream output, long? total, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // Progress is reported at most every 150 ms while copying, and once at the end.
        var buffer = new byte[65536];
        long copied = 0;
        // The deadline starts at now, so the first chunk is reported at once and later reports
        // come at most every 150 ms.
        long next = Environment.TickCount64;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            copied += read;
            if (Environment.TickCount64 >= next)
            {
                progress?.Report(new(copied, total)); next = Environment.TickCount64 + 150;
            }
        }
        // For example, if 1000 bytes are declared and 900 copied, the transfer fails. With no
        // declared length, any count is accepted.
        if (total is { } expected && copied != expected)
        {
            throw new IOException(DesktopText.Get("FileTransfer.IncompleteTransfer"));
        }
        progress?.Report(new(copied, total));
    }

    public async Task<byte[]> ReadImageFileAsync(string path, long? declaredSize, CancellationToken ct)
    {
        FileStation.ValidatePath(path, false);
        if (!ImagePreview.CanOpen(path))
        {
            throw new InvalidOperationException(DesktopText.Get("ImagePreview.UnsupportedFormat"));
        }
        // A null declared size passes. The real size is checked against the header and then
        // against the bytes read.
        if (declaredSize > ImagePreview.MaxBytes)
        {
            throw new InvalidDataException(DesktopText.Get("ImagePreview.FileTooLarge"));
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(60));
        using var request = FileRequest("SYNO.FileStation.Download", "download", new()
        {
            ["path"] = JsonSerializer.Serialize(new[] { path }),
            ["mode"] = "open",
        }, out var all);
        request.Content = new FormUrlEncodedContent(all);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new IOException(DesktopText.Get("ImagePreview.PreviewRedirect"));
        }
        response.EnsureSuccessStatusCode();
        var size = response.Content.Headers.ContentLength;
        if (size > ImagePreview.MaxBytes)
        {
            throw new InvalidDataException(DesktopText.Get("ImagePreview.FileTooLarge"));
        }
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[65536]; int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            if (bytes.Length + read > ImagePreview.MaxBytes)
            {
                throw new InvalidDataException(DesktopText.Get("ImagePreview.PreviewTooLarge"));
            }
            bytes.Write(buffer, 0, read);
        }
        // A body shorter or longer than its header announced is refused.
        if (size.HasValue && bytes.Length != size.Value)
        {
            throw new IOException(DesktopText.Get("ImagePreview.IncompleteImage"));
        }
        return bytes.ToArray();
    }

    // Saves a native MP4 recording rather than an arbitrary viewer request.
    public async Task SaveRecordingAsync(string id, string destination, bool overwrite, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // The sid and token both come from this one captured session, even if Session changes
        // during the transfer.
        var owner = Session ?? throw new DsmException(NasModuleText.Get("Expired"), 106);
        // NumberStyles.None allows only digits, with no sign or spaces, and the id must be above
        // zero.
        if (!Supports("SYNO.SurveillanceStation.Recording", 6) || !long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
        {
            throw new InvalidOperationException();
        }
        var target = Path.GetFullPath(destination);
        if (!Path.GetExtension(target).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException();
        }
        var path = Json.Text(apis["SYNO.SurveillanceStation.Recording"], "path");
        if (path.Length == 0 || path.Contains("..") || path.StartsWith('/') ||
            path.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '/' or '_')))
        {
            throw new InvalidDataException();
        }

        // A recording can legitimately be large, so it does not share the small-reply deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromHours(2));
        using var request = new HttpRequestMessage(HttpMethod.Post, "/webapi/" + path)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["api"] = "SYNO.SurveillanceStation.Recording",
                ["version"] = "6",
                ["method"] = "Download",
                ["id"] = id,
                ["_sid"] = owner.Sid,
            }),
        };
        if (owner.Token.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("X-SYNO-TOKEN", owner.Token);
        }

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);

        // Require the MP4 signature before creating any user-visible destination file.
        var header = new byte[12];
        // A reply shorter than 12 bytes throws here, before any file is created.
        await input.ReadExactlyAsync(header, deadline.Token);
        // Bytes 4 to 7 of an MP4 file hold the "ftyp" box type.
        if (!header.AsSpan(4, 4).SequenceEqual("ftyp"u8))
        {
            throw new InvalidDataException();
        }

        // The temporary file sits in the target's own folder, so the final move stays on the same
        // volume.
        var temp = Path.Combine(Path.GetDirectoryName(target)!, ".nasbox-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            {
                await output.WriteAsync(header, deadline.Token);
                // The 12 bytes already written are subtracted from the expected length. A missing
                // length stays null and skips the size check.
                await CopyWithProgressAsync(input, output, response.Content.Headers.ContentLength - header.Length, progress, deadline.Token);
                await output.FlushAsync(deadline.Token);
            }
            // A cancellation that arrives after the copy still prevents the target from being
            // replaced.
            deadline.Token.ThrowIfCancellationRequested();
            File.Move(temp, target, overwrite);
        }
        finally
        {
            // Deleting a file that does not exist does nothing, so this is harmless after a
            // successful move.
            File.Delete(temp);
        }
    }

    public void ConfirmChange(Session? owner, string api, string operation)
    {
        lock (profileLock)
        {
            // A confirmation is kept only for the session that is current right now.
            if (owner is not null && ReferenceEquals(owner, Session))
            {
                verifiedChanges[api] = new(operation, DateTimeOffset.Now, null);
            }
        }
    }

    private void ObserveReply(Session? owner, bool authenticated, string api, string method, int? error)
    {
        if (!authenticated || owner is null)
        {
            return;
        }
        lock (profileLock)
        {
            // A delayed reply from a signed-out credential must not become the next user's profile.
            if (ReferenceEquals(owner, Session))
            {
                profile[api] = new(method, DateTimeOffset.Now, error);
            }
        }
    }

    /// <summary>
    /// An API the catalogue does not advertise yields an empty profile. Otherwise both observations
    /// are read under the lock, so they come from the same session.
    /// </summary>
    public ApiProfile ProfileFor(string api)
    {
        if (!apis.TryGetValue(api, out var advertised))
        {
            return new ApiProfile(false, null, null, null, null);
        }
        lock (profileLock)
        {
            return new ApiProfile(
                true,
                (int?)Json.Number(advertised, "minVersion"),
                (int?)Json.Number(advertised, "maxVersion"),
                profile.GetValueOrDefault(api),
                verifiedChanges.GetValueOrDefault(api));
        }
    }

    // Made on first use, so a client that shows no icons never loads WPF's imaging types.
    private Dictionary<string, Task<System.Windows.Media.ImageSource>>? packageIcons;
    private readonly SemaphoreSlim iconGate = new(3);
    public Task<System.Windows.Media.ImageSource> PackageIconAsync(InstalledPackage package, CancellationToken ct)
    {
        // The version is part of the key, so an upgraded package fetches its icon again.
        var key = package.Id + "\n" + package.Version;
        packageIcons ??= new();
        // Failed or cancelled loads are not reused. The next request retries them.
        if (packageIcons.TryGetValue(key, out var pending) && !pending.IsFaulted && !pending.IsCanceled)
        {
            return pending;
        }
        // The cache is bounded: once it holds 256 icons it starts over.
        if (packageIcons.Count >= 256)
        {
            packageIcons.Clear();
        }
        return packageIcons[key] = LoadPackageIconAsync(package, ct);
    }

    // Package icons come from Package Center's thumbnail service and are decoded like file thumbnails.
    private async Task<System.Windows.Media.ImageSource> LoadPackageIconAsync(InstalledPackage package, CancellationToken ct)
    {
        // The wait comes before try, so Release runs only when the gate was actually entered. At
        // most three icons load at once.
        await iconGate.WaitAsync(ct);
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(12));
            using var request = FileRequest("SYNO.Core.Package.Thumb", "get", new() { ["id"] = package.Id }, out var all);
            request.Content = new FormUrlEncodedContent(all);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            // A body over 2 MiB is refused before it is decoded.
            await response.Content.LoadIntoBufferAsync(2L * 1024 * 1024, deadline.Token);
            var picture = await ImagePreview.DecodeAsync(await response.Content.ReadAsByteArrayAsync(deadline.Token), deadline.Token);
            return picture.Bitmap;
        }
        finally
        {
            iconGate.Release();
        }
    }

    internal Task<TelemetryPoint[]> ReadTelemetryAsync(CancellationToken ct) => ReadTelemetryAsync(ct, ProTelemetryDocument.Issuer);

    internal async Task<TelemetryPoint[]> ReadTelemetryAsync(CancellationToken ct, string issuerPem)
    {
        // Eight seconds bound the whole document transfer, so a slow NAS or network path cannot
        // hold the monitoring card open.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        var token = timeout.Token;
        using var request = FileRequest("SYNO.FileStation.Download", "download", new()
        {
            ["path"] = JsonSerializer.Serialize(new[] {
                "/NasBoxTelemetry/history-pro-v1.json"
            }),
            ["mode"] = "open",
        }, out var all);
        request.Content = new FormUrlEncodedContent(all);
        // ConfigureAwait(false) lets the parsing run off the UI thread.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The history document is buffered under a fixed ceiling before it is strictly parsed.
        await response.Content.LoadIntoBufferAsync(1406296L, token).ConfigureAwait(false);
        // The current UTC time is passed in, so parsing can judge the document against it.
        return ProTelemetryDocument.Parse(await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false), DateTimeOffset.UtcNow, issuerPem);
    }

}
