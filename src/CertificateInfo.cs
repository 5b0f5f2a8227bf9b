namespace NasDesk;

/// <summary>The certificate a NAS presented, as shown before it is trusted.</summary>
public sealed record CertificateInfo(string Subject, string Issuer, DateTime Expires, string Fingerprint, string Errors);
