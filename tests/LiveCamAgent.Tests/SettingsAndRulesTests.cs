using System.Text.Json;
using LiveCam.Agent.Core.Models;
using LiveCam.Agent.Core.Services;

namespace LiveCam.Agent.Tests;

public sealed class SettingsAndRulesTests
{
    [Fact]
    public void Settings_survive_a_save_and_load_with_the_token_and_camera_password_protected()
    {
        var path = Path.Combine(StandIn.NewFolder(), "agent-state.json");
        var settings = new AgentSettings
        {
            SiteBaseUrl = "http://site.test",
            AgentLabel = "Front desk",
            AgentId = "agent-1",
            AgentToken = "token-that-stays-secret",
            ShareRequestId = "request-1",
            DisplayName = "Harbor view",
            City = "Duluth",
            State = "MN",
            Street = "1 Pier Rd",
            Notes = "Faces east",
            ManualPublishPaused = true,
            Camera = new CameraConnectionSettings
            {
                Label = "Roof",
                Host = "camera.test",
                Port = 8554,
                Username = "admin",
                Password = "password-that-stays-secret",
                RtspPath = "live",
                VendorHint = "amcrest",
                DetectionMethod = "onvif"
            }
        };

        new AgentStateStore(path).Save(settings);

        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(new AgentStateStore(path).Load()));
        var onDisk = File.ReadAllText(path);
        Assert.DoesNotContain("token-that-stays-secret", onDisk);
        Assert.DoesNotContain("password-that-stays-secret", onDisk);
    }

    [Fact]
    public void Rtsp_url_escapes_credentials_and_drops_a_leading_slash()
    {
        var camera = new CameraConnectionSettings { Host = "camera.test", Port = 554, Username = "a@b", Password = "p:ss/w", RtspPath = " /stream1" };

        Assert.Equal("rtsp://a%40b:p%3Ass%2Fw@camera.test:554/stream1", camera.BuildRtspUrl());
        camera.Username = string.Empty;
        Assert.Equal("rtsp://camera.test:554/stream1", camera.BuildRtspUrl());
    }

    [Fact]
    public void Srt_hosts_keep_the_primary_first_then_alternates_trimmed_without_blanks_or_repeats()
    {
        var session = new PublishSessionDetails
        {
            StreamId = "stream",
            Protocol = "srt",
            Host = " ingest-a.test ",
            AlternateHosts = ["INGEST-A.test", " ", "ingest-b.test ", null!, "Ingest-B.TEST", "ingest-c.test"],
            Port = 9000,
            Secret = "secret",
            LatencyMs = 120
        };

        Assert.Equal(new[] { "ingest-a.test", "ingest-b.test", "ingest-c.test" }, PublishSessionSupervisor.BuildHostCandidates(session));
    }
}
