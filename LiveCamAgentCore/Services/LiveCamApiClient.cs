/*
 * Wraps the site's agent HTTP API: pairing, submitting and reading a share request, requesting a
 * publish session and sending heartbeats. Each call builds a new HttpClient for the configured
 * base URL, adds a bearer token when one is stored, sends or reads JSON with web serializer
 * defaults, and turns any non-success status into an InvalidOperationException carrying the status
 * code and body. Private envelope classes mirror the response wrappers and are unpacked before
 * returning.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LiveCam.Agent.Core.Models;

namespace LiveCam.Agent.Core.Services;

public sealed class LiveCamApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<PairingResponse> PairAgentAsync(string siteBaseUrl, string pairingCode, string agentLabel, string version, CancellationToken cancellationToken)
    {
        using var client = BuildClient(siteBaseUrl);
        // Pairing goes out without a token; the body names the platform as windows.
        using var response = await client.PostAsJsonAsync("/api/agent/pair", new
        {
            pairingCode,
            agentLabel,
            platform = "windows",
            version
        }, cancellationToken);

        await EnsureSuccess(response, cancellationToken);
        // The required members make deserialization throw if agent, token or interval is missing.
        var payload = await response.Content.ReadFromJsonAsync<PairingEnvelope>(JsonOptions, cancellationToken)
                      ?? throw new InvalidOperationException("Pairing response was empty.");

        return new PairingResponse
        {
            Agent = payload.Agent,
            AgentToken = payload.AgentToken,
            HeartbeatIntervalSeconds = payload.HeartbeatIntervalSeconds
        };
    }

    public async Task<RemoteShareRequestRecord> SubmitShareRequestAsync(AgentSettings settings, CancellationToken cancellationToken)
    {
        using var client = BuildClient(settings.SiteBaseUrl, settings.AgentToken);
        // Address fields use explicit snake_case names while the camera object uses camelCase;
        // connectionStatus is always sent as validated, and the camera's port and credentials are
        // not sent.
        using var response = await client.PostAsJsonAsync("/api/agent/share-requests", new
        {
            display_name = settings.DisplayName,
            city = settings.City,
            state = settings.State,
            street = settings.Street,
            notes = settings.Notes,
            camera = new
            {
                label = settings.Camera.Label,
                vendorHint = settings.Camera.VendorHint,
                detectionMethod = settings.Camera.DetectionMethod,
                connectionStatus = "validated",
                discoveredHost = settings.Camera.Host,
                discoveredRtspUrl = settings.Camera.RtspPath
            }
        }, cancellationToken);

        await EnsureSuccess(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<ShareRequestEnvelope>(JsonOptions, cancellationToken)
                      ?? throw new InvalidOperationException("Share request response was empty.");

        // A success reply without a request is an error here, unlike GetShareRequestAsync where it
        // means none exists.
        return payload.Request ?? throw new InvalidOperationException("Share request payload did not include a request.");
    }

    public async Task<RemoteShareRequestRecord?> GetShareRequestAsync(AgentSettings settings, CancellationToken cancellationToken)
    {
        using var client = BuildClient(settings.SiteBaseUrl, settings.AgentToken);
        using var response = await client.GetAsync("/api/agent/share-request", cancellationToken);
        await EnsureSuccess(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<ShareRequestEnvelope>(JsonOptions, cancellationToken)
                      ?? throw new InvalidOperationException("Share request lookup response was empty.");

        // Null means the server has no request for this agent; the coordinator clears its stored
        // id on it.
        return payload.Request;
    }

    public async Task<PublishSessionResponse> GetPublishSessionAsync(AgentSettings settings, CancellationToken cancellationToken)
    {
        using var client = BuildClient(settings.SiteBaseUrl, settings.AgentToken);
        // A null ShareRequestId is sent as null.
        using var response = await client.PostAsJsonAsync("/api/agent/publish-session", new
        {
            requestId = settings.ShareRequestId
        }, cancellationToken);

        await EnsureSuccess(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PublishSessionResponse>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("Publish session response was empty.");
    }

    public async Task<(RemoteShareRequestRecord? Request, string? Status)> SendHeartbeatAsync(AgentSettings settings, string status, string publishState, string? errorMessage, CancellationToken cancellationToken)
    {
        using var client = BuildClient(settings.SiteBaseUrl, settings.AgentToken);
        using var response = await client.PostAsJsonAsync("/api/agent/heartbeat", new
        {
            requestId = settings.ShareRequestId,
            status,
            publishState,
            errorMessage,
            details = new
            {
                machineName = Environment.MachineName
            }
        }, cancellationToken);

        await EnsureSuccess(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<HeartbeatEnvelope>(JsonOptions, cancellationToken)
                      ?? throw new InvalidOperationException("Heartbeat response was empty.");
        // Only the status is taken from the agent object; either part of the tuple may be null.
        return (payload.Request, payload.Agent?.Status);
    }

    private static HttpClient BuildClient(string siteBaseUrl, string? agentToken = null)
    {
        // The request paths below start with a slash, so they resolve from the host root of this
        // address.
        var client = new HttpClient
        {
            BaseAddress = new Uri(siteBaseUrl.TrimEnd('/'))
        };

        // Blank tokens add no header, so calls made before pairing go out unauthenticated.
        if (!string.IsNullOrWhiteSpace(agentToken))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", agentToken);
        }

        return client;
    }

    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The response body is put verbatim into the exception message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new InvalidOperationException($"API request failed ({(int)response.StatusCode}): {body}");
    }

    /// <summary>
    /// Property names match camelCase JSON through the web defaults.
    /// </summary>
    private sealed class PairingEnvelope
    {
        public required AgentIdentity Agent { get; init; }
        public required string AgentToken { get; init; }
        public required int HeartbeatIntervalSeconds { get; init; }
    }

    private sealed class ShareRequestEnvelope
    {
        public RemoteShareRequestRecord? Request { get; init; }
    }

    private sealed class HeartbeatEnvelope
    {
        public AgentHeartbeatIdentity? Agent { get; init; }
        public RemoteShareRequestRecord? Request { get; init; }
    }

    private sealed class AgentHeartbeatIdentity
    {
        public string? Status { get; init; }
    }
}
