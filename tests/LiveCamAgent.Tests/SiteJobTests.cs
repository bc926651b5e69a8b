using LiveCam.Agent.Core.Models;
using LiveCam.Agent.Core.Services;

namespace LiveCam.Agent.Tests;

public sealed class SiteJobTests : IDisposable
{
    private static readonly CameraConnectionSettings Camera = new() { Label = "Roof", Host = "127.0.0.1", RtspPath = "live" };
    private readonly StandIn _site = new("site.py", "--heartbeat-seconds", "1", "--ingest-port", StandIn.FreePort().ToString(), "--ingest-dir", StandIn.NewFolder());

    [Fact]
    public async Task Pair_stores_the_token_and_a_refused_code_stores_nothing()
    {
        var statePath = Path.Combine(StandIn.NewFolder(), "agent-state.json");
        await using var coordinator = StandIn.NewCoordinator(_site.Url, statePath);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.PairAsync("WRONG", CancellationToken.None));
        Assert.Contains("Pairing code is invalid or was already used.", refused.Message);
        Assert.Null(new AgentStateStore(statePath).Load().AgentToken);

        var code = _site.Review("/review/pairing-codes").GetProperty("code").GetString()!;
        var response = await coordinator.PairAsync(code, CancellationToken.None);

        var stored = new AgentStateStore(statePath).Load();
        Assert.Equal(response.AgentToken, stored.AgentToken);
        Assert.Equal(response.Agent.Id, stored.AgentId);
    }

    [Fact]
    public async Task Submit_then_refresh_shows_pending_and_after_approval_a_publish_session()
    {
        await using var coordinator = await _site.PairAndSubmitAsync(Camera);
        var requestId = coordinator.Settings.ShareRequestId;

        var (pending, noSession) = await coordinator.RefreshApprovalAsync(CancellationToken.None);
        Assert.Equal(("pending", requestId), (pending!.ReviewStatus, pending.Id));
        Assert.Equal("Roof", pending.CameraLabel);
        Assert.Null(noSession);

        _site.Review($"/review/share-requests/{requestId}/approve");
        var (approved, session) = await coordinator.RefreshApprovalAsync(CancellationToken.None);
        Assert.Equal("approved", approved!.ReviewStatus);
        Assert.True(session!.Allowed);
        Assert.Equal("127.0.0.1", session.Ingest!.Host);
    }

    [Fact]
    public async Task Heartbeat_reaches_the_site_and_keeps_the_share_request_id_in_step()
    {
        await using var coordinator = await _site.PairAndSubmitAsync(Camera);
        var requestId = coordinator.Settings.ShareRequestId;
        coordinator.UpdateSettings(settings => settings.ShareRequestId = null);

        StandIn.WaitFor(() => coordinator.Settings.ShareRequestId == requestId);
        var agent = _site.Review("/review/state", post: false).GetProperty("agents")[0];
        Assert.Equal("paused", agent.GetProperty("status").GetString());
        Assert.Equal("manual_paused", agent.GetProperty("publishState").GetString());
    }

    public void Dispose() => _site.Dispose();
}
