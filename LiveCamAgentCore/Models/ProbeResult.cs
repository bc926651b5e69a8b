/*
 * Outcome of a local camera check: success flag, message, tried URL.
 */
namespace LiveCam.Agent.Core.Models;

public sealed class ProbeResult
{
    public required bool Success { get; init; }
    public required string Message { get; init; }
    public string? RtspUrl { get; init; }
}
