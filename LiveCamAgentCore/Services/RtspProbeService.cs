/*
 * Checks a camera locally by running ffprobe against its RTSP URL, and resolves where the ffmpeg
 * tools live for this class and PublishSessionSupervisor. TestConnectionAsync returns a failed
 * ProbeResult rather than throwing when ffprobe is missing, will not start, exits non-zero or
 * prints no stream data. A cancellation kills ffprobe and comes out as OperationCanceledException.
 * Every result carries the camera URL with its credentials.
 */
using System.Diagnostics;
using LiveCam.Agent.Core.Models;

namespace LiveCam.Agent.Core.Services;

public sealed class RtspProbeService
{
    public async Task<ProbeResult> TestConnectionAsync(CameraConnectionSettings camera, CancellationToken cancellationToken)
    {
        var ffprobePath = ResolveBinary("ffprobe.exe");
        if (ffprobePath is null)
        {
            return new ProbeResult
            {
                Success = false,
                Message = "ffprobe.exe is not installed or bundled yet.",
                RtspUrl = camera.BuildRtspUrl()
            };
        }

        var psi = new ProcessStartInfo
        {
            FileName = ffprobePath,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ffprobe reads RTSP over TCP and prints only errors to stderr. It lists stream info on
        // stdout, which is what the success check reads.
        psi.ArgumentList.Add("-rtsp_transport");
        psi.ArgumentList.Add("tcp");
        psi.ArgumentList.Add("-v");
        psi.ArgumentList.Add("error");
        psi.ArgumentList.Add("-show_streams");
        psi.ArgumentList.Add(camera.BuildRtspUrl());

        using var process = Process.Start(psi);
        if (process is null)
        {
            return new ProbeResult
            {
                Success = false,
                Message = "Unable to start ffprobe.",
                RtspUrl = camera.BuildRtspUrl()
            };
        }

        // Killing the process tree on cancel ends the pending reads and the wait. Kill errors from
        // a process that has just exited are ignored.
        using var cancelRegistration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch
            {
                // ignore cancellation cleanup failures
            }
        });

        // Both streams are read while ffprobe runs, so a listing larger than the pipe buffer
        // cannot block it before it exits.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;

        // Success needs both a zero exit code and some stream listing. When stderr has text, it
        // becomes the failure message.
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(stdout))
        {
            return new ProbeResult
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(stderr) ? "Camera validation failed." : stderr.Trim(),
                RtspUrl = camera.BuildRtspUrl()
            };
        }

        return new ProbeResult
        {
            Success = true,
            Message = "Camera stream validated locally.",
            RtspUrl = camera.BuildRtspUrl()
        };
    }

    /// <summary>
    /// Looks in FfmpegBootstrapService.ToolsRoot, then in a tools folder beside the app, then in
    /// each non-blank PATH entry in order. It returns the first file that exists, or null. The name
    /// is used exactly as given, so callers pass the full file name with extension.
    /// </summary>
    public static string? ResolveBinary(string fileName)
    {
        var toolsPath = Path.Combine(FfmpegBootstrapService.ToolsRoot, fileName);
        if (File.Exists(toolsPath))
        {
            return toolsPath;
        }

        var localPath = Path.Combine(AppContext.BaseDirectory, "tools", fileName);
        if (File.Exists(localPath))
        {
            return localPath;
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var segment in pathValue.Split(Path.PathSeparator).Select(entry => entry.Trim()).Where(entry => entry.Length > 0))
        {
            var candidate = Path.Combine(segment, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
