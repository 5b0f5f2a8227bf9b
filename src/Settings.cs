/*
 * Keeps per-user app settings as indented JSON in a data folder. Load reads them with repair and
 * clamping, and Save writes them through a temporary file. Load parses the file once as a
 * JsonDocument so it can deserialize the object and also read the raw language keys. It then
 * normalizes ranges, nulls, the saved address and the list of other NAS accounts. Sessions are
 * stored only as a Base64 string of DPAPI-protected JSON for the current Windows user;
 * StoreSession writes that string and saves at once, and ReadSession returns the session only
 * while RememberSession is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NasDesk;

public sealed class Settings
{
    /// <summary>
    /// DisplayLanguage is written under this JSON key; Load reads this key first and falls back to
    /// the property's own name.
    /// </summary>
    const string LanguageModeKey = "DisplayLanguageMode";

    public string Address { get; set; } = "";
    public string User { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string ProtectedSession { get; set; } = "";
    public bool RememberSession { get; set; } = true;

    public NasAccount[] OtherNas { get; set; } = [];
    internal Uri? ConfiguredAddress => DsmClient.ReadAddress(Address);
    public bool Notifications { get; set; } = true;
    public bool AutoStart { get; set; } = true;
    public bool Locked { get; set; }
    public bool ShowOverview { get; set; } = true;
    public bool ShowCpu { get; set; } = true;
    public bool ShowMemory { get; set; } = true;
    public bool ShowStorage { get; set; } = true;
    public bool ShowDisks { get; set; } = true;
    public bool ShowNetwork { get; set; } = true;
    public bool ShowSystem { get; set; } = true;
    public bool ShowUpdates { get; set; } = true;
    public bool ShowServices { get; set; } = true;
    public bool ShowPackages { get; set; } = true;
    public string[]? DashboardCards { get; set; }
    public bool UpdateNotifications { get; set; } = true;
    public PendingUpdate? PendingUpdate { get; set; }
    public string[] AnnouncedUpdates { get; set; } = [];
    public int Interval { get; set; } = 15;
    public int SpaceWarning { get; set; } = 90;
    public int DiskTemperatureWarning { get; set; } = 50;
    public double Left { get; set; } = 40;
    public double Top { get; set; } = 40;
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 860;
    public bool CompactMode { get; set; }
    public WidgetShortcut Shortcut { get; set; }
    public AppearanceMode Appearance { get; set; }
    public string[]? FileColumns { get; set; }
    public ContainerRestartReceipt[] PendingContainerRestarts { get; set; } = [];

    /// <summary>
    /// Ignored when deserializing, so Load alone sets this value from the raw JSON.
    /// </summary>
    [JsonPropertyName(LanguageModeKey)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenReading)]
    public string DisplayLanguage { get; set; } = "system";

    public string LocalShareMappings { get; set; } = "";
    public string LocalShareAddress { get; set; } = "";
    public string LocalFileHost { get; set; } = "";
    public string LocalFileHostAddress { get; set; } = "";
    public double FileSidebarWidth { get; set; } = 190;

    /// <summary>
    /// An environment variable with any non-empty value replaces the default folder under local
    /// application data; it is read again on every access.
    /// </summary>
    public static string Folder =>
        Environment.GetEnvironmentVariable("NASDESK_DATA_DIR") is { Length: > 0 } dataDirectory
            ? dataDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NasDesk");
    static string FilePath => Path.Combine(Folder, "settings.json");

    public static Settings Load()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
            // A valid JSON file whose root is an array or a scalar yields defaults instead of
            // throwing.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new();
            var settings = document.RootElement.Deserialize<Settings>() ?? new();
            // The value under LanguageModeKey wins, and the older DisplayLanguage key is read only
            // when it is absent. "en" is kept from either key, but "da" only from the current key,
            // so an old file holding "da" becomes "system"; any other value, or one that is not a
            // string, also becomes "system".
            var hasCurrent = document.RootElement.TryGetProperty(LanguageModeKey, out var language);
            if (!hasCurrent)
                document.RootElement.TryGetProperty(nameof(DisplayLanguage), out language);
            var value = language.ValueKind == JsonValueKind.String ? language.GetString() : null;
            settings.DisplayLanguage = value switch
            {
                "en" => "en",
                "da" when hasCurrent => "da",
                _ => "system"
            };
            // Stored values out of range are clamped, not rejected: an Interval of 5 becomes 10
            // and one of 600 becomes 300.
            settings.Interval = Math.Clamp(settings.Interval, 10, 300);
            settings.SpaceWarning = Math.Clamp(settings.SpaceWarning, 50, 99);
            settings.DiskTemperatureWarning = Math.Clamp(settings.DiskTemperatureWarning, 30, 80);
            // A number that matches no AppearanceMode member falls back to System.
            if (!Enum.IsDefined(settings.Appearance)) settings.Appearance = AppearanceMode.System;
            // A JSON null deserializes to null despite the initializers, so these are reset to
            // empty; the check below reads User.Length and Fingerprint.Length.
            settings.LocalShareMappings ??= "";
            settings.LocalShareAddress ??= "";
            settings.LocalFileHost ??= "";
            settings.LocalFileHostAddress ??= "";
            settings.PendingContainerRestarts ??= [];
            settings.User ??= "";
            settings.Fingerprint ??= "";
            settings.ProtectedSession ??= "";
            // An address that cannot be read, or this fixed literal address saved with no user and
            // no fingerprint, clears the address, fingerprint and protected session together. Any
            // other address is stored in its absolute URI form.
            var address = settings.ConfiguredAddress;
            if (address is null || settings.User.Length == 0 && settings.Fingerprint.Length == 0 &&
                address.AbsoluteUri == "https://192.168.1.142:5001/")
            {
                settings.Address = "";
                settings.Fingerprint = "";
                settings.ProtectedSession = "";
            }
            else
            {
                settings.Address = address.AbsoluteUri;
            }
            // Other accounts lose nulls, invalid entries and any entry matching the current
            // address and user pair. Duplicates of a pair are also removed, keeping the first
            // occurrence.
            var current = NasAccount.Capture(settings);
            settings.OtherNas = (settings.OtherNas ?? [])
                .Where(account => account is not null && account.IsValid() &&
                    (account.Address != current.Address || account.User != current.User))
                .DistinctBy(static account => (account.Address, account.User))
                .ToArray();
            return settings;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>
    /// The whole object goes to a .tmp file that is then moved over settings.json, so a failed
    /// write leaves the previous file in place; exceptions are not caught here.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Returns null while RememberSession is off, even if a protected session is still stored.
    /// </summary>
    public Session? ReadSession()
    {
        return RememberSession ? UnprotectSession(ProtectedSession) : null;
    }

    /// <summary>
    /// Empty input means no session. Bad Base64, data this user cannot unprotect and invalid JSON
    /// also return null instead of throwing.
    /// </summary>
    internal static Session? UnprotectSession(string protectedSession)
    {
        if (string.IsNullOrEmpty(protectedSession))
            return null;
        try
        {
            return JsonSerializer.Deserialize<Session>(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedSession), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Clears the stored session when given null or when RememberSession is off, and persists the
    /// change immediately.
    /// </summary>
    public void StoreSession(Session? session)
    {
        ProtectedSession = session is null || !RememberSession ? "" : ProtectSession(session);
        Save();
    }

    /// <summary>
    /// The session's UTF-8 JSON is protected in current-user scope with no extra entropy, so
    /// UnprotectSession can read it back only for the same Windows user.
    /// </summary>
    internal static string ProtectSession(Session session) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(session)), null, DataProtectionScope.CurrentUser));

    public void ApplyAutoStart() => AutoStartRegistration.Apply(AutoStart);
}

public sealed record Session(string Sid, string Token, string Address, string User);
