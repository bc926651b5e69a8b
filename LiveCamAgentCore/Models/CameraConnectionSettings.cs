/*
 * Connection details for one RTSP camera, defaulting to port 554, vendor hint "generic" and
 * detection method "manual".
 */
namespace LiveCam.Agent.Core.Models;

public sealed class CameraConnectionSettings
{
    public string Label { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 554;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string RtspPath { get; set; } = string.Empty;
    public string VendorHint { get; set; } = "generic";
    public string DetectionMethod { get; set; } = "manual";

    /// <summary>
    /// The user name and password are URL-escaped, and credentials are added only when the user
    /// name is non-blank. The path is trimmed and loses its leading slashes. User admin, password
    /// p@ss, host cam and path " /live" give admin:p%40ss@cam:554/live after the rtsp scheme.
    /// </summary>
    public string BuildRtspUrl()
    {
        var credentials = string.IsNullOrWhiteSpace(Username)
            ? string.Empty
            : $"{Uri.EscapeDataString(Username)}:{Uri.EscapeDataString(Password)}@";
        var path = RtspPath.Trim().TrimStart('/');
        return $"rtsp://{credentials}{Host}:{Port}/{path}";
    }
}
