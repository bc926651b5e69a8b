/*
 * One camera found on the network, identified by host, with an optional service URL and a
 * detection tag.
 */
namespace LiveCam.Agent.Core.Models;

public sealed class DiscoveredCamera
{
    public required string Name { get; init; }
    public required string Host { get; init; }
    public string? DeviceServiceUrl { get; init; }
    public string? StreamUriHint { get; init; }
    public string DetectionMethod { get; init; } = "onvif";
}
