/*
 * Mutable settings for one agent: the site base URL, a label that defaults to the machine name, an
 * id, token and share request id that stay null until set, public listing text, a manual pause
 * flag and one camera.
 */
namespace LiveCam.Agent.Core.Models;

public sealed class AgentSettings
{
    public string SiteBaseUrl { get; set; } = "https://live.example";
    public string AgentLabel { get; set; } = Environment.MachineName;
    public string? AgentId { get; set; }
    public string? AgentToken { get; set; }
    public string? ShareRequestId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool ManualPublishPaused { get; set; }
    public CameraConnectionSettings Camera { get; set; } = new();
}
