/*
 * Reply to a publish request: whether it is allowed, an optional reason, and optional ingest
 * details whose host list, port, secret and latency PublishSessionSupervisor turns into SRT output
 * URLs.
 */
namespace LiveCam.Agent.Core.Models;

public sealed class PublishSessionResponse
{
    public required bool Allowed { get; init; }
    public string? Reason { get; init; }
    public PublishSessionDetails? Ingest { get; init; }
}

public sealed class PublishSessionDetails
{
    public required string StreamId { get; init; }
    public required string Protocol { get; init; }
    public required string Host { get; init; }
    public string[]? AlternateHosts { get; init; }
    public required int Port { get; init; }
    public required string Secret { get; init; }
    public required int LatencyMs { get; init; }
}
