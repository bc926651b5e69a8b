/*
 * Share request records as the remote side reports them: review and publish states as plain
 * strings, optional public listing fields, and an optional stream registration with ingest
 * settings and a published flag. Ids and states default to empty, not null.
 */
namespace LiveCam.Agent.Core.Models;

public sealed class RemoteShareRequestRecord
{
    public string Id { get; init; } = string.Empty;
    public string ReviewStatus { get; init; } = string.Empty;
    public string PublishState { get; init; } = string.Empty;
    public string? PublicDisplayName { get; init; }
    public string? PublicCity { get; init; }
    public string? PublicState { get; init; }
    public string? CameraLabel { get; init; }
    public RemoteStreamRegistration? RemoteStream { get; init; }
}

public sealed class RemoteStreamRegistration
{
    public string Id { get; init; } = string.Empty;
    public string? IngestProtocol { get; init; }
    public int? IngestPort { get; init; }
    public string? IngestState { get; init; }
    public bool IsPublished { get; init; }
}
