/*
 * Describes the NAS services that can be switched on or off directly. For each service it gives
 * the API and version, the boolean field that holds its state, the fields that must be present
 * when settings are read, and the fields sent back on a write. Find looks up a definition by
 * display name. ReadOnlyReason supplies the message for any name Find does not know. The summary
 * and impact texts are fetched once, when the static array is built.
 */
namespace NasDesk;

public sealed record ServiceDefinition(
    string Name, string Api, int Version, string Field,
    string[] PreservedFields, string Description, string Consequence)
{
    /// <summary>
    /// Defaults to PreservedFields, so a write resends every checked field unless an initializer
    /// narrows the list, as the FTP and FTPS entries do.
    /// </summary>
    public string[] WriteFields { get; init; } = PreservedFields;
}

/// <summary>
/// Configuration is the whole settings object read before the change. The other written fields take
/// their values from it.
/// </summary>
public sealed record ServicePlan(
    ServiceDefinition Definition, bool Previous, bool Desired,
    System.Text.Json.JsonElement Configuration);

/// <summary>
/// Verified means the read-back state equals the desired one. ResponseLost means the write got no
/// usable reply.
/// </summary>
public sealed record ServiceChangeResult(bool Verified, bool ResponseLost, string Message);

public static class ServiceCatalog
{
    /// <summary>
    /// SSH and Telnet share one API, so switching either one also resends the other's setting
    /// exactly as it was read.
    /// </summary>
    private static readonly string[] TerminalFields = { "enable_ssh", "enable_telnet", "ssh_port", "forbid_console" };
    /// <summary>
    /// All of these must be present in the read, but FTP and FTPS write back only the two enable
    /// flags.
    /// </summary>
    private static readonly string[] FtpFields =
    {
        "enable_ftp", "enable_ftps", "portnum", "timeout", "custom_port_range", "custom_port",
        "use_ext_ip", "ext_ip", "enable_fxp", "enable_ascii", "utf8_mode", "modify_time_std"
    };

    public static readonly ServiceDefinition[] Definitions =
    {
        new("SSH", "SYNO.Core.Terminal", 3, "enable_ssh", TerminalFields,
            DesktopText.Get("ServiceControl.SshSummary"), DesktopText.Get("ServiceControl.SshImpact")),
        new("Telnet", "SYNO.Core.Terminal", 3, "enable_telnet", TerminalFields,
            DesktopText.Get("ServiceControl.TelnetSummary"), DesktopText.Get("ServiceControl.TelnetImpact")),
        new("FTP", "SYNO.Core.FileServ.FTP", 3, "enable_ftp", FtpFields,
            DesktopText.Get("ServiceControl.FtpSummary"), DesktopText.Get("ServiceControl.FtpImpact"))
        { WriteFields = new[] { "enable_ftp", "enable_ftps" } },
        new("FTPS", "SYNO.Core.FileServ.FTP", 3, "enable_ftps", FtpFields,
            DesktopText.Get("ServiceControl.FtpsSummary"), DesktopText.Get("ServiceControl.FtpsImpact"))
        { WriteFields = new[] { "enable_ftp", "enable_ftps" } },
        new("SFTP", "SYNO.Core.FileServ.FTP.SFTP", 1, "enable", new[] { "enable", "portnum" },
            DesktopText.Get("ServiceControl.SftpSummary"), DesktopText.Get("ServiceControl.SftpImpact")),
        new("SMB", "SYNO.Core.FileServ.SMB", 3, "enable_samba", new[] { "enable_samba" },
            DesktopText.Get("ServiceControl.SmbSummary"), DesktopText.Get("ServiceControl.SmbImpact")),
        new("NFS", "SYNO.Core.FileServ.NFS", 3, "enable_nfs", new[] { "enable_nfs", "enable_nfs_v4", "enabled_minor_ver" },
            DesktopText.Get("ServiceControl.NfsSummary"), DesktopText.Get("ServiceControl.NfsImpact"))
    };

    /// <summary>
    /// Exact, case-sensitive match on Name. A name such as "AFP" returns null, which PrepareAsync
    /// turns into the ReadOnlyReason message.
    /// </summary>
    public static ServiceDefinition? Find(string name) => Definitions.FirstOrDefault(d => d.Name == name);

    /// <summary>
    /// Any name not listed here falls through to the generic message.
    /// </summary>
    public static string ReadOnlyReason(string name) => name switch
    {
        "AFP" => DesktopText.Get("ServiceControl.ManageAfpInDsm"),
        "SNMP" => DesktopText.Get("ServiceControl.ManageSnmpInDsm"),
        "DSM HTTP" or "DSM HTTPS" => DesktopText.Get("ServiceControl.ManageDsmPorts"),
        _ => DesktopText.Get("ServiceControl.DirectControlUnavailable")
    };
}
