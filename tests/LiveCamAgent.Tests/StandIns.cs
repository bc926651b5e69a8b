using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LiveCam.Agent.Core.Models;
using LiveCam.Agent.Core.Services;
using Polyfills;

// The tools folder and LIVECAM_AGENT_FFMPEG_URL are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveCam.Agent.Tests;

/// <summary>
/// One stand-in of stubs/, started with Debian's python3 on a free loopback port and killed on
/// dispose. The test command runs everything in a private network and process namespace.
/// </summary>
public sealed class StandIn : IDisposable
{
    private static readonly string StubsRoot = FindStubs();
    private readonly Process _process;

    public StandIn(string script, params string[] arguments)
    {
        Port = FreePort();
        var startInfo = new ProcessStartInfo("/usr/bin/python3") { UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(StubsRoot, script), "--port", Port.ToString() }.Concat(arguments))
        {
            startInfo.ArgumentList.Add(argument);
        }

        _process = Process.Start(startInfo)!;
        var host = arguments.SkipWhile(argument => argument != "--host").Skip(1).FirstOrDefault() ?? "127.0.0.1";
        WaitFor(() => Connects(IPAddress.Parse(host), Port));
    }

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}";

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "livecam-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the stand-in.");
            Thread.Sleep(200);
        }
    }

    /// <summary>The coordinator as MainForm joins it, over a state file of its own.</summary>
    public static AgentCoordinator NewCoordinator(string siteBaseUrl, string? statePath = null)
    {
        var coordinator = new AgentCoordinator(
            new AgentStateStore(statePath ?? Path.Combine(NewFolder(), "agent-state.json")),
            new LiveCamApiClient(),
            new OnvifDiscoveryService(),
            new RtspProbeService(),
            new PublishSessionSupervisor(),
            new FfmpegBootstrapService());
        coordinator.UpdateSettings(settings => settings.SiteBaseUrl = siteBaseUrl);
        return coordinator;
    }

    /// <summary>A reviewer call on the site stand-in (pairing codes, approve, reject, state).</summary>
    public JsonElement Review(string path, bool post = true)
    {
        using var client = new HttpClient();
        using var response = post
            ? client.PostAsync(Url + path, new StringContent(string.Empty)).Result
            : client.GetAsync(Url + path).Result;
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    /// <summary>Pairs with a fresh code and submits a share request for the given camera.</summary>
    public async Task<AgentCoordinator> PairAndSubmitAsync(CameraConnectionSettings camera, string? statePath = null)
    {
        var coordinator = NewCoordinator(Url, statePath);
        await coordinator.PairAsync(Review("/review/pairing-codes").GetProperty("code").GetString()!, CancellationToken.None);
        coordinator.UpdateSettings(settings => settings.Camera = camera);
        await coordinator.SubmitShareAsync(CancellationToken.None);
        return coordinator;
    }

    public void Dispose()
    {
        // SIGTERM, on which the site stand-in also ends its SRT listeners.
        using var kill = Process.Start(new ProcessStartInfo("kill", _process.Id.ToString()) { UseShellExecute = false })!;
        kill.WaitForExit();
        _process.WaitForExit();
    }

    private static bool Connects(IPAddress address, int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(address, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string FindStubs()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
        {
            folder = folder.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the test binaries.");
        }

        return Path.Combine(folder.FullName, "stubs");
    }
}
