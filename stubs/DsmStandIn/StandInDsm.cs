// Stand-in for a Synology NAS's DSM Web API, written from what NasBox sends and reads. Not Synology's code;
// it speaks only the calls and reply fields NasBox uses (notes/client.md), keeps its state in memory, and
// serves HTTPS on 127.0.0.1 with a self-signed certificate made at start. Tests start it in-process
// (StandInDsm.StartAsync on port 0); people run it with `dotnet run --project stubs/DsmStandIn`.
// Adding a DSM API: Api("SYNO.X", 1, 2); On("SYNO.X", "list", call => new { ... }). Each area of NasBox keeps
// its APIs and their state in a file of its own (a part of this class) whose Add method the constructor calls.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace DsmStandIn;

/// <summary>An in-memory DSM Web API on https://127.0.0.1:port/webapi/, with its own self-signed certificate.</summary>
public sealed partial class StandInDsm : IAsyncDisposable
{
    private const string InfoApi = "SYNO.API.Info";
    private const string AuthApi = "SYNO.API.Auth";

    private readonly ConcurrentDictionary<string, ApiEntry> apis = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<(string Api, string Method), Func<DsmCall, object?>> handlers = new();
    private readonly ConcurrentDictionary<string, Session> sessions = new(StringComparer.Ordinal);
    private readonly X509Certificate2 certificate;
    private WebApplication? app;

    private StandInDsm(string user, string password)
    {
        User = user;
        Password = password;
        certificate = MakeCertificate();
        Fingerprint = certificate.GetCertHashString(HashAlgorithmName.SHA256);

        Api(InfoApi, 1, 1, "query.cgi");
        On(InfoApi, "query", Query);
        Api(AuthApi, 1, 7, "auth.cgi");
        On(AuthApi, "login", Login);
        On(AuthApi, "logout", call =>
        {
            sessions.TryRemove(call.Args["_sid"], out _);
            return null;
        });
        AddDashboard();
        AddFiles();
        AddPackages();
        AddFleet();
        AddAdmin();
        AddStorage();
    }

    /// <summary>The base address, https://127.0.0.1:port/.</summary>
    public Uri Address { get; private set; } = null!;

    /// <summary>The certificate's SHA-256 hash as uppercase hex, the value NasBox pins.</summary>
    public string Fingerprint { get; }

    /// <summary>The one account SYNO.API.Auth login accepts.</summary>
    public string User { get; }

    /// <summary>The password of <see cref="User"/>.</summary>
    public string Password { get; }

    /// <summary>When set, the account also needs this one-time code: none gives error 403, another 404.</summary>
    public string? OneTimeCode { get; set; }

    /// <summary>Starts a stand-in on 127.0.0.1 (port 0: any free port) with the given account.</summary>
    public static async Task<StandInDsm> StartAsync(int port = 0, string user = "admin", string password = "nasbox-stand-in")
    {
        var dsm = new StandInDsm(user, password);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = ["--hostBuilder:reloadConfigOnChange=false"],
        });
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, NoLifetime>(); // leave Ctrl+C and SIGTERM to the process
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(dsm.certificate)));
        var app = builder.Build();
        app.MapPost("/webapi/{**path}", dsm.HandleAsync);
        dsm.app = app;
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await dsm.DisposeAsync();
            throw;
        }
        string bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        dsm.Address = new Uri($"https://127.0.0.1:{new Uri(bound).Port}/");
        return dsm;
    }

    /// <summary>Lists an API in the SYNO.API.Info catalogue; <paramref name="json"/> gives requestFormat "JSON".</summary>
    public void Api(string name, int minVersion, int maxVersion, string path = "entry.cgi", bool json = false) =>
        apis[name] = new ApiEntry(path, minVersion, maxVersion, json);

    /// <summary>
    /// Serves a method: the handler's value becomes "data" (null: none), an <see cref="IResult"/> is written
    /// as it is, and a thrown <see cref="DsmError"/> becomes a DSM error reply.
    /// </summary>
    public void On(string api, string method, Func<DsmCall, object?> handler) => handlers[(api, method)] = handler;

    /// <summary>Stops the server and drops the certificate.</summary>
    public async ValueTask DisposeAsync()
    {
        if (app is not null)
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
        certificate.Dispose();
        DeleteFiles();
    }

    private async Task HandleAsync(HttpContext http)
    {
        var args = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in http.Request.Query)
        {
            args[key] = value.ToString();
        }
        if (http.Request.HasFormContentType)
        {
            foreach (var (key, value) in await http.Request.ReadFormAsync())
            {
                args[key] = value.ToString();
            }
        }

        object reply;
        try
        {
            object? data = Dispatch(http, http.Request.RouteValues["path"] as string ?? "", args);
            if (data is IResult result)
            {
                await result.ExecuteAsync(http);
                return;
            }
            reply = data is null ? new { success = true } : new { success = true, data };
        }
        catch (DsmError e)
        {
            reply = new { success = false, error = new { code = e.Code } };
        }
        http.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(http.Response.Body, reply);
    }

    private object? Dispatch(HttpContext http, string path, Dictionary<string, string> args)
    {
        string api = args.GetValueOrDefault("api", ""), method = args.GetValueOrDefault("method", "");
        if (!apis.TryGetValue(api, out var entry) || entry.Path != path)
        {
            throw new DsmError(102);
        }
        if (!handlers.TryGetValue((api, method), out var handler))
        {
            throw new DsmError(103);
        }
        if (!int.TryParse(args.GetValueOrDefault("version"), out int version) || version < entry.Min || version > entry.Max)
        {
            throw new DsmError(104);
        }

        string? user = null;
        if (api != InfoApi && !(api == AuthApi && method == "login"))
        {
            if (!sessions.TryGetValue(args.GetValueOrDefault("_sid", ""), out var session)
                || (session.Token != "" && http.Request.Headers["X-SYNO-TOKEN"] != session.Token))
            {
                throw new DsmError(119);
            }
            user = session.User;
        }
        return handler(new DsmCall(api, method, version, args, user, http));
    }

    private object Query(DsmCall call)
    {
        string query = call.Args.GetValueOrDefault("query", "all");
        var wanted = query == "all" ? apis.Keys : query.Split(',', StringSplitOptions.TrimEntries);
        var data = new SortedDictionary<string, object>(StringComparer.Ordinal);
        foreach (string name in wanted)
        {
            if (apis.TryGetValue(name, out var entry))
            {
                var info = new Dictionary<string, object> { ["path"] = entry.Path, ["minVersion"] = entry.Min, ["maxVersion"] = entry.Max };
                if (entry.Json)
                {
                    info["requestFormat"] = "JSON";
                }
                data[name] = info;
            }
        }
        return data;
    }

    private object Login(DsmCall call)
    {
        if (call.Args.GetValueOrDefault("account") != User || call.Args.GetValueOrDefault("passwd") != Password)
        {
            throw new DsmError(400);
        }
        if (OneTimeCode is not null && call.Args.GetValueOrDefault("otp_code") != OneTimeCode)
        {
            throw new DsmError(call.Args.ContainsKey("otp_code") ? 404 : 403);
        }
        string sid = NewId(), token = call.Args.GetValueOrDefault("enable_syno_token") == "yes" ? NewId() : "";
        sessions[sid] = new Session(User, token);
        return token == "" ? new { sid } : new { sid, synotoken = token };
    }

    private static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=DsmStandIn", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(365));
        // Kestrel on Linux needs a key it can use for TLS: go through PKCS#12 once.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    private sealed record ApiEntry(string Path, int Min, int Max, bool Json);

    private sealed record Session(string User, string Token);

    private sealed class NoLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>
/// One DSM request: api, method, version, the form and query arguments, the signed-in user (null on
/// unauthenticated calls) and the HttpContext for multipart or raw needs.
/// </summary>
public sealed record DsmCall(string Api, string Method, int Version, IReadOnlyDictionary<string, string> Args, string? User, HttpContext Http);

/// <summary>Thrown by a handler to answer {"success":false,"error":{"code":N}}.</summary>
public sealed class DsmError(int code) : Exception($"DSM error {code}")
{
    /// <summary>The DSM error code.</summary>
    public int Code => code;
}
