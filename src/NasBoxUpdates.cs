/*
 * Downloads a small JSON manifest stored next to the download page and returns its version only
 * when it is newer than the installed one. The shared HttpClient neither follows redirects nor
 * keeps cookies, and the overload that takes an HttpClient allows another client and installed
 * version to be supplied. Every failure throws, whether it comes from the HTTP status, the
 * timeout, the size limit or validation.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NasDesk;

/// <summary>Checks NasBox's bounded update manifest.</summary>
internal static class NasBoxUpdates
{
    internal static readonly Uri DownloadPage = new("https://nasbox.example/downloads/");
    private static readonly Uri Manifest = new(DownloadPage, "latest.json");
    private const int MaxManifestBytes = 4096;
    private static readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    internal static Task<Version?> CheckAsync(CancellationToken cancellationToken) =>
        CheckAsync(client, System.Version.Parse(ProductInfo.Version), cancellationToken);
    internal static async Task<Version?> CheckAsync(HttpClient http, Version installed, CancellationToken cancellationToken)
    {
        using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 8-second limit is linked to the caller's token, so whichever fires first ends the
        // attempt.
        attempt.CancelAfter(TimeSpan.FromSeconds(8));
        CancellationToken token = attempt.Token;
        using HttpResponseMessage response = await http.GetAsync(Manifest, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Buffering with a 4096-byte cap fails on a larger body instead of reading all of it.
        await response.Content.LoadIntoBufferAsync(MaxManifestBytes, token).ConfigureAwait(false);
        Version latest = Parse(await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false));
        // Returns null for an equal or older version.
        return latest > installed ? latest : null;
    }

    private static Version Parse(ReadOnlyMemory<byte> payload)
    {
        using JsonDocument document = JsonDocument.Parse(payload, new JsonDocumentOptions
        { MaxDepth = 3, AllowDuplicateProperties = false });
        JsonElement root = document.RootElement;
        // The root must be an object with exactly these three string properties; duplicate names
        // and nesting deeper than 3 are rejected by the parser options.
        if (root.ValueKind != JsonValueKind.Object || root.GetPropertyCount() != 3 ||
            !root.TryGetProperty("version", out JsonElement value) ||
            value.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("installer", out JsonElement installer) ||
            installer.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("sha256", out JsonElement hash) ||
            hash.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("NasBox update manifest.");
        string? text = value.GetString();
        // Build of 0 or more with no Revision forces exactly three parts, and ToString(3) must
        // equal the text, so "1.02.3", which parses to 1.2.3, is rejected. The installer name must
        // embed the same version, and the hash must be 64 hex digits; neither is returned.
        if (!Version.TryParse(text, out Version? latest) || latest.Build < 0 ||
            latest.Revision >= 0 || latest.ToString(3) != text ||
            installer.GetString() != "NasBox-Setup-" + text + ".exe" ||
            !Regex.IsMatch(hash.GetString()!, @"\A[0-9a-fA-F]{64}\z"))
            throw new InvalidDataException("NasBox update manifest.");
        return latest;
    }
}
