/*
 * Runs NasBoxUpdates.CheckAsync against an HttpMessageHandler that serves a fixed manifest body
 * and records the address it was asked for. A manifest with a higher version returns that version,
 * and one equal to the installed version returns null. The theory feeds manifests that must be
 * refused with InvalidDataException: a two-part version, a four-part version, and an installer
 * name that names a different version from the manifest's.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace NasDesk.Tests;

public class NasBoxUpdatesTests
{
    // Answers the manifest request with the given body, as the download site would.
    private sealed class Manifest(string body) : HttpMessageHandler
    {
        public Uri? Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The requested address is kept so the test can check which URL the update check asked
            // for.
            Asked = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8) });
        }
    }

    /// <summary>
    /// The $$ raw string leaves single braces as literal JSON, and only {{...}} is interpolated.
    /// The sha256 is 64 'a' characters and the installed version defaults to 1.2.3, so only the
    /// version and the installer vary between cases.
    /// </summary>
    private static Task<Version?> Check(string version, string installer, string installed = "1.2.3") =>
        NasBoxUpdates.CheckAsync(new HttpClient(new Manifest(
            $$"""{"version":"{{version}}","installer":"{{installer}}","sha256":"{{new string('a', 64)}}"}""")),
            Version.Parse(installed), CancellationToken.None);

    [Fact]
    public async Task ANewerVersionIsReportedAndTheInstalledOneIsNot()
    {
        var site = new Manifest($$"""{"version":"1.3.0","installer":"NasBox-Setup-1.3.0.exe","sha256":"{{new string('F', 64)}}"}""");
        Assert.Equal(new Version(1, 3, 0), await NasBoxUpdates.CheckAsync(new HttpClient(site), new Version(1, 2, 3), CancellationToken.None));
        // The manifest is fetched from this fixed address, not from anything in the response.
        Assert.Equal("https://nasbox.example/downloads/latest.json", site.Asked!.AbsoluteUri);
        // Installed 1.2.3 against a manifest saying 1.2.3 is not newer, so null is returned.
        Assert.Null(await Check("1.2.3", "NasBox-Setup-1.2.3.exe"));
    }

    [Theory]
    [InlineData("1.3", "NasBox-Setup-1.3.exe")]
    [InlineData("1.3.0", "NasBox-Setup-1.4.0.exe")]
    [InlineData("1.3.0.1", "NasBox-Setup-1.3.0.1.exe")]
    public async Task AManifestThatBreaksItsRulesIsRefused(string version, string installer) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(version, installer));
}
