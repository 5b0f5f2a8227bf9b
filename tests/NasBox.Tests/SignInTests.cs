using System.Net.Http;
using DsmStandIn;

namespace NasDesk.Tests;

public class SignInTests
{
    private static async Task<DsmClient> Discovered(StandInDsm nas, string? pin = null)
    {
        var client = new DsmClient(nas.Address.AbsoluteUri, pin ?? nas.Fingerprint);
        await client.DiscoverAsync(CancellationToken.None);
        return client;
    }

    [Fact]
    public async Task TheRightFingerprintAndPasswordGiveASessionThatLogsOut()
    {
        await using var nas = await StandInDsm.StartAsync();
        var seen = await DsmClient.InspectCertificateAsync(nas.Address.AbsoluteUri, CancellationToken.None);
        Assert.Equal(nas.Fingerprint, seen.Fingerprint);
        using var client = await Discovered(nas, seen.Fingerprint.ToLowerInvariant());
        await client.LoginAsync(nas.User, nas.Password, "", CancellationToken.None);
        // The session holds the sid and token from login, together with the NAS address and user
        // name.
        Assert.Equal(new Session(client.Session!.Sid, client.Session.Token, nas.Address.AbsoluteUri, nas.User), client.Session);
        await client.LogoutAsync(CancellationToken.None);
        Assert.Null(client.Session);
    }

    [Fact]
    public async Task AWrongPasswordOrOneTimeCodeIsRefusedWithDsmsCode()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await Discovered(nas);
        var refused = await Assert.ThrowsAsync<DsmException>(() => client.LoginAsync(nas.User, "wrong", "", CancellationToken.None));
        // 400 is the code for a wrong password, and the exception message is DsmClient.ErrorText
        // for that code.
        Assert.Equal(400, refused.Code);
        Assert.Equal(DsmClient.ErrorText(400), refused.Message);
        Assert.Null(client.Session);

        nas.OneTimeCode = "123456";
        Assert.Equal(403, (await Assert.ThrowsAsync<DsmException>(() => client.LoginAsync(nas.User, nas.Password, "", CancellationToken.None))).Code);
        Assert.Equal(404, (await Assert.ThrowsAsync<DsmException>(() => client.LoginAsync(nas.User, nas.Password, "654321", CancellationToken.None))).Code);
        await client.LoginAsync(nas.User, nas.Password, "123456", CancellationToken.None);
        Assert.NotNull(client.Session);
    }

    [Fact]
    public async Task ACertificateThatIsNotThePinnedOneIsRefusedBeforeAnyCall()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = new DsmClient(nas.Address.AbsoluteUri, new string('A', 64));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.DiscoverAsync(CancellationToken.None));
        Assert.Equal(HttpRequestError.SecureConnectionError, refused.HttpRequestError);
    }

    [Fact]
    public async Task AnExpiredSessionRaisesSessionExpired()
    {
        await using var nas = await StandInDsm.StartAsync();
        nas.Api("SYNO.Core.System", 1, 3);
        nas.On("SYNO.Core.System", "info", _ => new { model = "DS920+" });
        using var client = await Discovered(nas);
        await client.LoginAsync(nas.User, nas.Password, "", CancellationToken.None);
        Assert.Equal("DS920+", Json.Text(await client.ReadAsync("SYNO.Core.System", "info", 3, CancellationToken.None), "model"));
        // Swapping only the sid leaves the rest of the session intact. DSM then answers with code
        // 119, which the exception reports as SessionExpired.
        client.Session = client.Session! with { Sid = "expired" };
        var expired = await Assert.ThrowsAsync<DsmException>(() => client.ReadAsync("SYNO.Core.System", "info", 3, CancellationToken.None));
        Assert.True(expired.SessionExpired);
        Assert.Equal(119, expired.Code);
    }

    [Fact]
    public void AnAddressThatIsNotPlainHttpsIsRefused()
    {
        // Surrounding spaces are accepted, and so are an https scheme with a port and a bare
        // trailing slash.
        Assert.NotNull(DsmClient.ReadAddress(" https://nas.local:5001/ "));
        // Refused in turn: plain http, a user-info part, a path, a query, and text without a
        // scheme.
        foreach (var text in new[] { "http://nas.local:5000", "https://user@nas.local", "https://nas.local/webapi", "https://nas.local/?a=1", "nas" })
            Assert.Null(DsmClient.ReadAddress(text));
    }
}
