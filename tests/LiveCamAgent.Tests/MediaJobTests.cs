using LiveCam.Agent.Core.Models;
using LiveCam.Agent.Core.Services;

namespace LiveCam.Agent.Tests;

public sealed class MediaJobTests : IDisposable
{
    private readonly StandIn _bundle = new("ffmpeg_bundle.py");

    /// <summary>
    /// Every test starts with no tools folder, so the first install must download from the local
    /// bundle server.
    /// </summary>
    public MediaJobTests()
    {
        Environment.SetEnvironmentVariable("LIVECAM_AGENT_FFMPEG_URL", _bundle.Url + "/ffmpeg-release-essentials.zip");
        if (Directory.Exists(FfmpegBootstrapService.ToolsRoot))
        {
            Directory.Delete(FfmpegBootstrapService.ToolsRoot, recursive: true);
        }
    }

    [Fact]
    public async Task Install_copies_both_tools_into_a_fresh_folder_and_downloads_nothing_once_they_are_there()
    {
        var tools = await new FfmpegBootstrapService().EnsureInstalledAsync(CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(tools, "ffmpeg.exe")));
        Assert.True(File.Exists(Path.Combine(tools, "ffprobe.exe")));

        // Nothing listens on port 1, so any download would fail. An equal result proves the second
        // call reused the installed files.
        Environment.SetEnvironmentVariable("LIVECAM_AGENT_FFMPEG_URL", "http://127.0.0.1:1/nothing-listens-here.zip");
        Assert.Equal(tools, await new FfmpegBootstrapService().EnsureInstalledAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Install_from_a_bundle_without_ffprobe_fails_with_the_bundle_message()
    {
        // This zip has ffmpeg but no ffprobe, which exercises the check that runs after
        // extraction.
        using var broken = new StandIn("ffmpeg_bundle.py", "--without", "ffprobe");
        Environment.SetEnvironmentVariable("LIVECAM_AGENT_FFMPEG_URL", broken.Url + "/ffmpeg-release-essentials.zip");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new FfmpegBootstrapService().EnsureInstalledAsync(CancellationToken.None));
        Assert.Equal("Downloaded FFmpeg bundle did not contain ffmpeg.exe and ffprobe.exe.", error.Message);
    }

    [Fact]
    public async Task Test_camera_passes_with_one_or_many_streams_and_fails_with_ffprobes_error_on_a_wrong_path()
    {
        // The '@' in the password exercises credentials inside the RTSP URL.
        using var camera = new StandIn("camera.py", "--path", "live", "--user", "admin", "--password", "p@ss");
        await using var coordinator = StandIn.NewCoordinator("http://127.0.0.1:1");
        coordinator.UpdateSettings(settings => settings.Camera = new CameraConnectionSettings
        {
            Host = "127.0.0.1", Port = camera.Port, Username = "admin", Password = "p@ss", RtspPath = "/live"
        });

        var passed = await coordinator.TestCameraAsync(CancellationToken.None);
        Assert.True(passed.Success, passed.Message);
        Assert.Equal("Camera stream validated locally.", passed.Message);

        coordinator.UpdateSettings(settings => settings.Camera.RtspPath = "missing");
        var failed = await coordinator.TestCameraAsync(CancellationToken.None);
        Assert.False(failed.Success);
        // A wrong path makes ffprobe exit non-zero, and its stderr becomes the message.
        Assert.Contains("404 Not Found", failed.Message);

        // Eighty streams list some 74 KB, more than the pipe holds while nothing reads it.
        using var manyStreams = new StandIn("camera.py", "--path", "live", "--audio-streams", "80");
        coordinator.UpdateSettings(settings => settings.Camera = new CameraConnectionSettings { Host = "127.0.0.1", Port = manyStreams.Port, RtspPath = "live" });
        // The timeout turns a blocked ffprobe into a failed test instead of a hung one.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var many = await coordinator.TestCameraAsync(timeout.Token);
        Assert.True(many.Success, many.Message);
    }

    public void Dispose() => _bundle.Dispose();
}
