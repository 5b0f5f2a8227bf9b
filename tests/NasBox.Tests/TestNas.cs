global using static NasDesk.Tests.TestNas;
using DsmStandIn;

namespace NasDesk.Tests;

/// <summary>A client signed in to a stand-in DSM the way ConnectionWindow signs in.</summary>
internal static class TestNas
{
    /// <summary>
    /// Each call builds a new client and signs it in, so tests never share one session.
    /// </summary>
    internal static async Task<DsmClient> SignedIn(StandInDsm nas)
    {
        var client = new DsmClient(nas.Address.AbsoluteUri, nas.Fingerprint);
        // Discovery runs before login, in the same order ConnectionWindow uses.
        await client.DiscoverAsync(CancellationToken.None);
        await client.LoginAsync(nas.User, nas.Password, "", CancellationToken.None);
        return client;
    }

    /// <summary>The settings of the account signed in to <paramref name="nas"/>.</summary>
    internal static Settings For(StandInDsm nas) => new() { Address = nas.Address.AbsoluteUri, User = nas.User, Fingerprint = nas.Fingerprint };
}
