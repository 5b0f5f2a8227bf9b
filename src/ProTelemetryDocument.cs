/*
 * Checks a signed telemetry envelope and returns its inner telemetry points. The envelope has a
 * license whose embedded public key is signed by an issuer key, plus a document signed by that
 * license key. Parse first enforces size and exact JSON shape, then verifies the two signatures in
 * sequence, and only then hands the inner document to TelemetryDocument.Parse. Any failure in
 * shape, decoding or cryptography surfaces as InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace NasDesk;
/// <summary>Parses and verifies the canonical JSON telemetry document.</summary>
internal static class ProTelemetryDocument
{
    /// <summary>
    /// Upper bound on the whole response body, checked before any JSON parsing.
    /// </summary>
    internal const int MaxBytes = 1_048_576 + 357_720;
    private const int MaxKeyBytes = 1024, MaxSignatureBytes = 512;
    /// <summary>
    /// The issuer PEM is read once from an embedded resource on first access. It is null if the
    /// resource is absent, and Parse then rejects every document.
    /// </summary>
    private static readonly Lazy<string?> issuer = new(static () =>
    {
        using Stream? stream = typeof(ProTelemetryDocument).Assembly.GetManifestResourceStream(
            "NasDesk.ProIssuer.pem");
        if (stream is null) return null;
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    });
    internal static string? Issuer => issuer.Value;

    internal static TelemetryPoint[] Parse(ReadOnlyMemory<byte> body, DateTimeOffset now, string? issuerPem)
    {
        if (body.Length > MaxBytes) throw new InvalidDataException();
        using JsonDocument document = JsonDocument.Parse(body, new JsonDocumentOptions
        { MaxDepth = 8, AllowDuplicateProperties = false });
        JsonElement root = document.RootElement;
        TelemetryDocument.ThrowIfDsmError(root);
        // The root must have exactly three properties and the license exactly two. Together with
        // the named lookups below, this means no extra fields are accepted.
        if (issuerPem is null || root.ValueKind != JsonValueKind.Object || root.GetPropertyCount() != 3 ||
            !root.TryGetProperty("license", out JsonElement license) ||
            license.ValueKind != JsonValueKind.Object || license.GetPropertyCount() != 2)
            throw new InvalidDataException();
        // Each field must be a non-empty base64 string within its own byte limit. The inner
        // document may be up to 1,048,576 bytes.
        byte[] publicKey = Bytes(license, "publicKey", MaxKeyBytes);
        byte[] licenseSignature = Bytes(license, "signature", MaxSignatureBytes);
        byte[] content = Bytes(root, "document", 1_048_576);
        byte[] signature = Bytes(root, "signature", MaxSignatureBytes);
        try
        {
            using RSA issuerKey = RSA.Create();
            issuerKey.ImportFromPem(issuerPem.AsSpan());
            // The issuer key must have signed the license's public key bytes before that key is
            // trusted for the next step.
            if (!Verify(issuerKey, publicKey, licenseSignature)) throw new InvalidDataException();
            using RSA stationKey = RSA.Create();
            stationKey.ImportSubjectPublicKeyInfo(publicKey, out int read);
            // The key must consume every byte and re-export to identical DER bytes, so trailing or
            // alternately encoded key data is rejected before the document signature is checked.
            if (read != publicKey.Length ||
                !publicKey.AsSpan().SequenceEqual(stationKey.ExportSubjectPublicKeyInfo()) ||
                !Verify(stationKey, content, signature)) throw new InvalidDataException();
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        { throw new InvalidDataException("NasBox Pro", ex); }
        // Only the verified inner document bytes are parsed as telemetry.
        return TelemetryDocument.Parse(content, now);
    }

    private static bool Verify(RSA key, byte[] data, byte[] signature)
    {
        int bits = key.KeySize;
        // Accepts RSA keys of 2048 to 4096 bits and requires the signature length to equal the
        // modulus size. For example, a 2048-bit key needs a 256-byte signature.
        return bits is >= 2048 and <= 4096 && signature.Length == key.KeySize / 8 &&
            key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    /// <summary>
    /// Returns the decoded bytes of a string property, or throws InvalidDataException if the
    /// property is missing, is not a string, is invalid base64, is empty, or exceeds limit.
    /// </summary>
    private static byte[] Bytes(JsonElement parent, string name, int limit)
    {
        if (!parent.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String ||
            !value.TryGetBytesFromBase64(out byte[]? bytes) || bytes.Length == 0 || bytes.Length > limit)
            throw new InvalidDataException();
        return bytes;
    }
}
