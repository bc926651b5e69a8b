using System.Collections.Concurrent;
using LiveCam.Agent.Core.Models;
using LiveCam.Agent.Core.Services;

namespace LiveCam.Agent.Tests;

public sealed class PublishJobTests : IDisposable
{
    private readonly string _ingest = StandIn.NewFolder();
    private readonly int _ingestPort = StandIn.FreePort();
    private readonly StandIn _bundle = new("ffmpeg_bundle.py");
    private readonly StandIn _camera = new("camera.py", "--path", "live");

    public PublishJobTests() =>
        Environment.SetEnvironmentVariable("LIVECAM_AGENT_FFMPEG_URL", _bundle.Url + "/ffmpeg-release-essentials.zip");

    private CameraConnectionSettings Camera => new() { Label = "Roof", Host = "127.0.0.1", Port = _camera.Port, RtspPath = "live" };

    [Fact]
    public async Task Start_lands_on_the_listening_host_after_a_dead_one_and_stop_ends_ffmpeg()
    {
        using var site = Site("127.0.0.5,127.0.0.1");
        await using var coordinator = await site.PairAndSubmitAsync(Camera);
        var log = Log(coordinator);
        var requestId = coordinator.Settings.ShareRequestId;

        // Before approval, the coordinator refuses to publish and names the request's status.
        var notApproved = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.StartPublishingAsync(CancellationToken.None));
        Assert.Equal("Publishing is not allowed yet: Share request is pending.", notApproved.Message);

        site.Review($"/review/share-requests/{requestId}/approve");
        var url = await coordinator.StartPublishingAsync(CancellationToken.None);

        // The returned URL names the second host, so the first attempt must have failed inside the
        // stability window.
        Assert.StartsWith($"srt://127.0.0.1:{_ingestPort}?", url);
        Assert.Contains($"Attempting SRT publish to 127.0.0.5:{_ingestPort}.", log);
        Assert.True(CallerRunning());
        // A non-empty file named after the request shows that media actually reached the ingest
        // side.
        StandIn.WaitFor(() => new FileInfo(Path.Combine(_ingest, requestId + ".ts")) is { Exists: true, Length: > 0 });

        coordinator.StopPublishing();
        // Stop has to end the caller process itself, not just release its handle.
        Assert.False(CallerRunning());
        Assert.True(coordinator.Settings.ManualPublishPaused);
    }

    [Fact]
    public async Task Start_with_no_host_listening_lists_each_hosts_failure()
    {
        using var site = Site("127.0.0.5,127.0.0.6");
        await using var coordinator = await site.PairAndSubmitAsync(Camera);
        site.Review($"/review/share-requests/{coordinator.Settings.ShareRequestId}/approve");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.StartPublishingAsync(CancellationToken.None));
        // Failures appear in host order, joined by " || ".
        Assert.StartsWith("Publishing failed to start on all configured SRT hosts. 127.0.0.5: ", error.Message);
        Assert.Contains(" || 127.0.0.6: ", error.Message);
    }

    [Fact]
    public async Task Cancel_while_a_start_waits_on_its_host_leaves_no_ffmpeg_publishing()
    {
        using var site = Site("127.0.0.1");
        await using var coordinator = await site.PairAndSubmitAsync(Camera);
        site.Review($"/review/share-requests/{coordinator.Settings.ShareRequestId}/approve");
        using var cancel = new CancellationTokenSource();
        coordinator.StatusChanged += (_, message) =>
        {
            if (message.StartsWith("Attempting SRT publish to "))
            {
                // One second in falls inside the six-second stability window, so the cancel lands
                // mid-attempt.
                cancel.CancelAfter(1000);
            }
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => coordinator.StartPublishingAsync(cancel.Token));
        // The tree kill can take a moment, so its end is polled rather than asserted once.
        StandIn.WaitFor(() => !CallerRunning(), seconds: 3);
    }

    [Fact]
    public async Task Closing_stops_ffmpeg_and_the_heartbeat_of_the_next_start_resumes_publishing()
    {
        using var site = Site("127.0.0.1");
        var statePath = Path.Combine(StandIn.NewFolder(), "agent-state.json");
        var closed = await site.PairAndSubmitAsync(Camera, statePath);
        site.Review($"/review/share-requests/{closed.Settings.ShareRequestId}/approve");
        await closed.StartPublishingAsync(CancellationToken.None);
        // Disposing the coordinator must also stop ffmpeg.
        await closed.DisposeAsync();
        Assert.False(CallerRunning());

        // The same state file lets the new coordinator pick up the paired, approved request.
        await using var restarted = StandIn.NewCoordinator(site.Url, statePath);
        var log = Log(restarted);
        restarted.StartHeartbeatLoop(1);

        StandIn.WaitFor(() => log.Contains("Approval detected. Publishing started automatically."), seconds: 30);
        Assert.True(CallerRunning());
        StandIn.WaitFor(() => site.Review("/review/state", post: false).GetProperty("agents")[0].GetProperty("status").GetString() == "publishing");
    }

    public void Dispose()
    {
        _camera.Dispose();
        _bundle.Dispose();
    }

    // The heartbeat interval is long so that only the test's own calls start ffmpeg.
    private StandIn Site(string ingestHosts) => new("site.py", "--heartbeat-seconds", "600", "--ingest-hosts", ingestHosts,
        "--ingest-port", _ingestPort.ToString(), "--ingest-dir", _ingest);

    private static ConcurrentQueue<string> Log(AgentCoordinator coordinator)
    {
        var log = new ConcurrentQueue<string>();
        coordinator.StatusChanged += (_, message) => log.Enqueue(message);
        return log;
    }

    /// <summary>Whether an ffmpeg publishing as SRT caller runs (the test namespace has its own /proc).</summary>
    private static bool CallerRunning() => Directory.GetDirectories("/proc").Any(folder =>
    {
        try
        {
            // A process can exit while its cmdline is being read. Such a process counts as not
            // running.
            return File.ReadAllText(Path.Combine(folder, "cmdline")).Contains("mode=caller");
        }
        catch (IOException)
        {
            return false;
        }
    });
}
