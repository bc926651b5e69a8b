/*
 * Coordinates the agent's lifecycle: pairing with the site, camera discovery and testing,
 * submitting and checking a share request, and starting or stopping the stream publisher. Every
 * state change mutates the one Settings object loaded from AgentStateStore and saves it right
 * away, so the file mirrors memory. A background heartbeat loop reports publishing state, keeps
 * ShareRequestId in step with the server, and auto-starts publishing once the request is approved
 * and the user has not paused. A version counter lets manual pair, start, stop and re-pair calls
 * cancel an auto-start that is already in flight.
 */
using System.Runtime.Versioning;
using LiveCam.Agent.Core.Models;

namespace LiveCam.Agent.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class AgentCoordinator : IAsyncDisposable
{
    private readonly AgentStateStore _stateStore;
    private readonly LiveCamApiClient _apiClient;
    private readonly OnvifDiscoveryService _discoveryService;
    private readonly RtspProbeService _probeService;
    private readonly PublishSessionSupervisor _publishSupervisor;
    private readonly FfmpegBootstrapService _ffmpegBootstrapService;
    /// <summary>
    /// Bumped on every manual publish decision; an auto-start reads it first and gives up if it
    /// changed while the auto-start was awaiting something.
    /// </summary>
    private int _publishIntentVersion;
    /// <summary>
    /// Replaced on each StartHeartbeatLoop call, and cancelled and awaited by DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;

    public AgentCoordinator(
        AgentStateStore stateStore,
        LiveCamApiClient apiClient,
        OnvifDiscoveryService discoveryService,
        RtspProbeService probeService,
        PublishSessionSupervisor publishSupervisor,
        FfmpegBootstrapService ffmpegBootstrapService)
    {
        _stateStore = stateStore;
        _apiClient = apiClient;
        _discoveryService = discoveryService;
        _probeService = probeService;
        _publishSupervisor = publishSupervisor;
        _ffmpegBootstrapService = ffmpegBootstrapService;
        // Loaded once; the methods below mutate and save this same instance.
        Settings = _stateStore.Load();

        // Supervisor messages are re-raised through this class's StatusChanged, so listeners
        // subscribe in one place.
        _publishSupervisor.StatusChanged += (_, message) => OnStatusChanged(message);
    }

    public AgentSettings Settings { get; private set; }

    public event EventHandler<string>? StatusChanged;

    public async Task<PairingResponse> PairAsync(string pairingCode, CancellationToken cancellationToken)
    {
        var response = await _apiClient.PairAgentAsync(
            Settings.SiteBaseUrl,
            pairingCode,
            Settings.AgentLabel,
            ThisAssembly.Version,
            cancellationToken);

        Settings.AgentId = response.Agent.Id;
        Settings.AgentToken = response.AgentToken;
        // A fresh pairing forgets any earlier share request and forces the paused state, so the
        // heartbeat loop will not auto-start until StartPublishingAsync is called.
        Settings.ShareRequestId = null;
        // Invalidates any auto-start still running under the previous identity.
        Interlocked.Increment(ref _publishIntentVersion);
        Settings.ManualPublishPaused = true;
        _stateStore.Save(Settings);
        OnStatusChanged("Agent paired with live.livecam.example.");
        // The token saved above is what lets the loop start; its interval comes from the server.
        StartHeartbeatLoop(response.HeartbeatIntervalSeconds);
        return response;
    }

    public Task<IReadOnlyList<DiscoveredCamera>> DiscoverAsync(CancellationToken cancellationToken)
        => _discoveryService.DiscoverAsync(cancellationToken);

    public async Task<ProbeResult> TestCameraAsync(CancellationToken cancellationToken)
    {
        // The first call may download the media tools before the probe runs.
        await EnsureMediaToolsAsync(cancellationToken);
        return await _probeService.TestConnectionAsync(Settings.Camera, cancellationToken);
    }

    public async Task<RemoteShareRequestRecord> SubmitShareAsync(CancellationToken cancellationToken)
    {
        var request = await _apiClient.SubmitShareRequestAsync(Settings, cancellationToken);
        Settings.ShareRequestId = request.Id;
        _stateStore.Save(Settings);
        OnStatusChanged($"Share request submitted. Review status: {request.ReviewStatus}.");
        return request;
    }

    public async Task<(RemoteShareRequestRecord? Request, PublishSessionResponse? Session)> RefreshApprovalAsync(CancellationToken cancellationToken)
    {
        var request = await _apiClient.GetShareRequestAsync(Settings, cancellationToken);
        PublishSessionResponse? session = null;

        // Only an approved request is stored and followed by a publish session lookup; any other
        // status returns with a null session.
        if (request is not null && request.ReviewStatus == "approved")
        {
            Settings.ShareRequestId = request.Id;
            _stateStore.Save(Settings);
            session = await _apiClient.GetPublishSessionAsync(Settings, cancellationToken);
        }
        else if (request is null && !string.IsNullOrWhiteSpace(Settings.ShareRequestId))
        {
            // The server reports no request, so the stale local id is dropped; a non-approved
            // request leaves the stored id unchanged.
            Settings.ShareRequestId = null;
            _stateStore.Save(Settings);
        }

        return (request, session);
    }

    public async Task<string> StartPublishingAsync(CancellationToken cancellationToken)
    {
        await EnsureMediaToolsAsync(cancellationToken);
        var session = await _apiClient.GetPublishSessionAsync(Settings, cancellationToken);
        // Both the permission flag and ingest details are required; the server's reason, or a
        // fallback, goes into the exception.
        if (!session.Allowed || session.Ingest is null)
        {
            throw new InvalidOperationException($"Publishing is not allowed yet: {session.Reason ?? "unknown reason"}");
        }

        // Clearing the pause means that if publishing later stops, the heartbeat loop will start
        // it again while the request stays approved.
        Interlocked.Increment(ref _publishIntentVersion);
        Settings.ManualPublishPaused = false;
        _stateStore.Save(Settings);
        var outputUrl = await _publishSupervisor.StartAsync(Settings.Camera, session.Ingest, cancellationToken);
        OnStatusChanged("Publishing started.");
        return outputUrl;
    }

    public void StopPublishing()
    {
        // Bumping before stopping makes an auto-start that has already passed its checks stop the
        // supervisor again once its own start returns.
        Interlocked.Increment(ref _publishIntentVersion);
        _publishSupervisor.Stop();
        // The pause flag keeps the heartbeat loop from auto-starting again.
        Settings.ManualPublishPaused = true;
        _stateStore.Save(Settings);
        OnStatusChanged("Publishing stopped.");
    }

    public void PauseForRePair()
    {
        // Same steps as StopPublishing; only the status message differs.
        Interlocked.Increment(ref _publishIntentVersion);
        _publishSupervisor.Stop();
        Settings.ManualPublishPaused = true;
        _stateStore.Save(Settings);
        OnStatusChanged("Publishing paused for agent re-pair.");
    }

    public void UpdateSettings(Action<AgentSettings> applyChanges)
    {
        // The callback edits the shared Settings in place, and the result is saved without
        // validation.
        applyChanges(Settings);
        _stateStore.Save(Settings);
    }

    /// <summary>
    /// Does nothing without a stored agent token. Each call cancels the previous loop's token
    /// before starting a new loop, so the old loop ends at its next cancellation check.
    /// </summary>
    public void StartHeartbeatLoop(int intervalSeconds = 30)
    {
        if (string.IsNullOrWhiteSpace(Settings.AgentToken))
        {
            return;
        }

        _heartbeatCts?.Cancel();
        _heartbeatCts = new CancellationTokenSource();
        var cancellationToken = _heartbeatCts.Token;
        _heartbeatTask = Task.Run(async () =>
        {
            while (true)
            {
                // The delay comes first, so the first heartbeat goes out one interval after start;
                // cancellation during the delay throws outside the try and ends the task.
                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), cancellationToken);
                try
                {
                    // status and publishState differ only when paused: not publishing and paused
                    // gives status paused and publishState manual_paused.
                    var publishState = _publishSupervisor.IsPublishing ? "publishing" : Settings.ManualPublishPaused ? "manual_paused" : "approved_idle";
                    var status = _publishSupervisor.IsPublishing ? "publishing" : Settings.ManualPublishPaused ? "paused" : "approved_idle";
                    var (request, _) = await _apiClient.SendHeartbeatAsync(Settings, status, publishState, null, cancellationToken);
                    var refreshedRequestId = request?.Id;
                    // A returned id is adopted; no request at all clears the local id; a request
                    // without an id leaves it unchanged.
                    if (!string.IsNullOrEmpty(refreshedRequestId))
                    {
                        Settings.ShareRequestId = refreshedRequestId;
                        _stateStore.Save(Settings);
                    }
                    else if (request is null && !string.IsNullOrWhiteSpace(Settings.ShareRequestId))
                    {
                        Settings.ShareRequestId = null;
                        _stateStore.Save(Settings);
                    }

                    // Auto-start needs all three: idle supervisor, no user pause, and an approved
                    // request in this heartbeat's reply.
                    if (!_publishSupervisor.IsPublishing && !Settings.ManualPublishPaused)
                    {
                        if (request?.ReviewStatus == "approved")
                        {
                            await TryAutoStartPublishingAsync(cancellationToken);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the heartbeat or auto-start ends the loop quietly.
                    return;
                }
                catch (Exception ex)
                {
                    // Other failures are reported, and the loop carries on at the next interval.
                    OnStatusChanged($"Heartbeat warning: {ex.Message}");
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Stops the heartbeat, waits for it while ignoring its cancellation or failure, then stops any
    /// publishing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_heartbeatCts is not null)
        {
            await _heartbeatCts.CancelAsync();
            _heartbeatCts.Dispose();
        }

        if (_heartbeatTask is not null)
        {
            try
            {
                await _heartbeatTask;
            }
            catch
            {
                // no-op
            }
        }

        _publishSupervisor.Stop();
    }

    /// <summary>
    /// Rechecks the pause flag and intent version after each await, since a user action may run in
    /// between; if they changed during the start, the new stream is stopped. Example: version read
    /// as 3, the user clicks Stop during StartAsync making it 4, so the check finds 3 != 4 and
    /// calls Stop.
    /// </summary>
    private async Task TryAutoStartPublishingAsync(CancellationToken cancellationToken)
    {
        try
        {
            var intentVersion = Volatile.Read(ref _publishIntentVersion);
            var session = await _apiClient.GetPublishSessionAsync(Settings, cancellationToken);
            if (!session.Allowed || session.Ingest is null || Settings.ManualPublishPaused || intentVersion != Volatile.Read(ref _publishIntentVersion))
            {
                return;
            }

            await EnsureMediaToolsAsync(cancellationToken);

            if (Settings.ManualPublishPaused || intentVersion != Volatile.Read(ref _publishIntentVersion))
            {
                return;
            }

            await _publishSupervisor.StartAsync(Settings.Camera, session.Ingest, cancellationToken);

            if (Settings.ManualPublishPaused || intentVersion != Volatile.Read(ref _publishIntentVersion))
            {
                _publishSupervisor.Stop();
                return;
            }

            OnStatusChanged("Approval detected. Publishing started automatically.");
        }
        catch (Exception ex)
        {
            // Errors become warnings instead of exceptions, so the heartbeat loop continues.
            OnStatusChanged($"Auto-publish warning: {ex.Message}");
        }
    }

    private async Task EnsureMediaToolsAsync(CancellationToken cancellationToken)
    {
        // The returned tools folder is not used here.
        await _ffmpegBootstrapService.EnsureInstalledAsync(cancellationToken);
    }

    private void OnStatusChanged(string message) => StatusChanged?.Invoke(this, message);
}
