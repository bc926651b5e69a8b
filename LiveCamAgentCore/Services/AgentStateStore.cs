/*
 * Persists AgentSettings as indented JSON in a LiveCamAgent folder under local application data,
 * or at a path the caller gives. The agent token and camera password are encrypted with Windows
 * DPAPI for the current user and stored as Base64; every other field is written as plain text.
 * Load maps the stored shape back to AgentSettings, and Save rebuilds it from scratch, so each
 * save replaces the whole file.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveCam.Agent.Core.Models;

namespace LiveCam.Agent.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class AgentStateStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _statePath;

    public AgentStateStore(string? statePath = null)
    {
        // With a custom path, its parent folder is created and the file name is used as given.
        var appData = statePath is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveCamAgent")
            : Path.GetDirectoryName(statePath)!;

        Directory.CreateDirectory(appData);
        _statePath = statePath ?? Path.Combine(appData, "agent-state.json");
    }

    public AgentSettings Load()
    {
        // A missing file yields default settings; the first Save creates it.
        if (!File.Exists(_statePath))
        {
            return new AgentSettings();
        }

        // A JSON null literal falls back to defaults; malformed JSON throws.
        var stored = JsonSerializer.Deserialize<StoredAgentSettings>(File.ReadAllText(_statePath, Encoding.UTF8), JsonOptions)
                     ?? new StoredAgentSettings();

        // Decrypt returns null for blank input, so a missing token stays null while a missing
        // password becomes an empty string. Decrypt throws if the stored text isn't Base64 or was
        // protected under another Windows user.
        return new AgentSettings
        {
            SiteBaseUrl = stored.SiteBaseUrl,
            AgentLabel = stored.AgentLabel,
            AgentId = stored.AgentId,
            AgentToken = Decrypt(stored.AgentTokenProtected),
            ShareRequestId = stored.ShareRequestId,
            ManualPublishPaused = stored.ManualPublishPaused,
            DisplayName = stored.DisplayName,
            City = stored.City,
            State = stored.State,
            Street = stored.Street,
            Notes = stored.Notes,
            Camera = new CameraConnectionSettings
            {
                Label = stored.CameraLabel,
                Host = stored.CameraHost,
                Port = stored.CameraPort,
                Username = stored.CameraUsername,
                Password = Decrypt(stored.CameraPasswordProtected) ?? string.Empty,
                RtspPath = stored.CameraRtspPath,
                VendorHint = stored.CameraVendorHint,
                DetectionMethod = stored.CameraDetectionMethod
            }
        };
    }

    public void Save(AgentSettings settings)
    {
        var stored = new StoredAgentSettings
        {
            SiteBaseUrl = settings.SiteBaseUrl,
            AgentLabel = settings.AgentLabel,
            AgentId = settings.AgentId,
            AgentTokenProtected = Encrypt(settings.AgentToken),
            ShareRequestId = settings.ShareRequestId,
            ManualPublishPaused = settings.ManualPublishPaused,
            DisplayName = settings.DisplayName,
            City = settings.City,
            State = settings.State,
            Street = settings.Street,
            Notes = settings.Notes,
            CameraLabel = settings.Camera.Label,
            CameraHost = settings.Camera.Host,
            CameraPort = settings.Camera.Port,
            CameraUsername = settings.Camera.Username,
            CameraPasswordProtected = Encrypt(settings.Camera.Password),
            CameraRtspPath = settings.Camera.RtspPath,
            CameraVendorHint = settings.Camera.VendorHint,
            CameraDetectionMethod = settings.Camera.DetectionMethod
        };

        // Overwrites the whole file on every call.
        File.WriteAllText(_statePath, JsonSerializer.Serialize(stored, JsonOptions), Encoding.UTF8);
    }

    private static string Encrypt(string? plainText)
    {
        // Blank secrets are stored as an empty string instead of ciphertext, and Decrypt maps them
        // back to null.
        if (string.IsNullOrWhiteSpace(plainText))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope ties the ciphertext to the Windows account that saved it; no extra
        // entropy is used.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string? Decrypt(string? protectedText)
    {
        if (string.IsNullOrWhiteSpace(protectedText))
        {
            return null;
        }

        var protectedBytes = Convert.FromBase64String(protectedText);
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Shape of the JSON file; the initializers give the values used when a property is absent,
    /// such as port 554 and vendor hint generic.
    /// </summary>
    private sealed class StoredAgentSettings
    {
        public string SiteBaseUrl { get; set; } = "https://live.livecam.example";
        public string AgentLabel { get; set; } = Environment.MachineName;
        public string? AgentId { get; set; }
        public string? AgentTokenProtected { get; set; }
        public string? ShareRequestId { get; set; }
        public bool ManualPublishPaused { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string CameraLabel { get; set; } = string.Empty;
        public string CameraHost { get; set; } = string.Empty;
        public int CameraPort { get; set; } = 554;
        public string CameraUsername { get; set; } = string.Empty;
        public string? CameraPasswordProtected { get; set; }
        public string CameraRtspPath { get; set; } = string.Empty;
        public string CameraVendorHint { get; set; } = "generic";
        public string CameraDetectionMethod { get; set; } = "manual";
    }
}
