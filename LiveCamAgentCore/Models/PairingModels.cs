/*
 * Pairing reply shapes: the agent's identity as recorded remotely, a token string, and a heartbeat
 * interval in seconds.
 */
namespace LiveCam.Agent.Core.Models;

public sealed class PairingResponse
{
    public required AgentIdentity Agent { get; init; }
    public required string AgentToken { get; init; }
    public required int HeartbeatIntervalSeconds { get; init; }
}

public sealed class AgentIdentity
{
    public required string Id { get; init; }
    public required string AgentLabel { get; init; }
    public required string Platform { get; init; }
    public required string AgentVersion { get; init; }
}
