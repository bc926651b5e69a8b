/*
 * Runs and watches one ffmpeg process that pulls a camera's RTSP stream, re-encodes it and pushes
 * it to an SRT ingest. StartAsync stops any earlier process and checks that ffmpeg exists and
 * lists SRT. It then tries each ingest host in turn: a process still alive after six seconds
 * counts as started and its URL is returned, while an early exit is recorded and the next host is
 * tried. Stop, IsPublishing and the Exited handler all share one process field, so an instance
 * runs one publish at a time. Recent ffmpeg lines sit in a locked queue that feeds failure text
 * and StatusChanged.
 */
using System.Diagnostics;
using LiveCam.Agent.Core.Models;

namespace LiveCam.Agent.Core.Services;

public sealed class PublishSessionSupervisor
{
    private readonly object _outputLock = new();
    /// <summary>
    /// Holds the last 12 non-blank ffmpeg lines, oldest first. It is written from the process's
    /// output callbacks, so every access takes _outputLock.
    /// </summary>
    private readonly Queue<string> _recentOutput = new();
    /// <summary>
    /// The one live publish process, or null. It is replaced on each host attempt and cleared on
    /// dispose.
    /// </summary>
    private Process? _publishProcess;
    /// <summary>
    /// A new process must keep running this long before its host counts as accepted. An exit inside
    /// this window moves on to the next host.
    /// </summary>
    private static readonly TimeSpan StartupStabilityWindow = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Raised on the caller's thread and also from ffmpeg's output and exit callbacks, so handlers
    /// may run on background threads.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// True only while a process is held and has not exited. It turns false after Stop, or when
    /// ffmpeg quits on its own.
    /// </summary>
    public bool IsPublishing => _publishProcess is { HasExited: false };

    public async Task<string> StartAsync(CameraConnectionSettings camera, PublishSessionDetails publishSession, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any earlier publish is killed first, so a restart never leaves two ffmpeg processes
        // pushing.
        Stop();

        var ffmpegPath = RtspProbeService.ResolveBinary("ffmpeg.exe");
        if (ffmpegPath is null)
        {
            throw new InvalidOperationException("ffmpeg.exe is not installed or bundled yet.");
        }

        // Checked once per start, before any host is tried, so a build without SRT fails at once
        // instead of failing on every host.
        await EnsureSrtSupportAsync(ffmpegPath, cancellationToken);

        var failures = new List<string>();
        // The primary host comes first, then the alternates, with duplicates removed.
        foreach (var host in BuildHostCandidates(publishSession))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var outputUrl = BuildOutputUrl(host, publishSession);
            // Output is cleared per attempt, so each failure entry carries only that host's ffmpeg
            // lines.
            ClearOutput();
            OnStatusChanged($"Attempting SRT publish to {host}:{publishSession.Port}.");

            try
            {
                StartProcess(ffmpegPath, camera, outputUrl);

                var deadline = DateTime.UtcNow + StartupStabilityWindow;
                while (DateTime.UtcNow < deadline)
                {
                    // Polls every 250 ms and stops early once the process exits. A cancellation
                    // during the delay reaches the OperationCanceledException handler below, which
                    // stops ffmpeg and rethrows.
                    await Task.Delay(250, cancellationToken);
                    if (_publishProcess is null || _publishProcess.HasExited)
                    {
                        break;
                    }
                }

                if (_publishProcess is not null && !_publishProcess.HasExited)
                {
                    // Success returns with the process still running and held in _publishProcess;
                    // a later Stop ends it.
                    return outputUrl;
                }

                // The entry reads as the host, a colon, then up to the last four ffmpeg lines.
                failures.Add($"{host}: {GetRecentOutputSummary()}".Trim());
                DisposePublishProcess();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Launch errors count against this host only, and the loop moves on to the next
                // candidate.
                failures.Add($"{host}: {exception.Message}".Trim());
                DisposePublishProcess();
            }
            catch (OperationCanceledException)
            {
                // A cancelled start leaves no ffmpeg publishing behind.
                Stop();
                throw;
            }
        }

        // With no host candidates the loop never runs and the generic text is used. Otherwise, for
        // example, two failed hosts give "h1: ... || h2: ..." after the fixed prefix.
        var aggregated = failures.Count == 0
            ? "Unknown SRT publish failure."
            : string.Join(" || ", failures.Where(value => !string.IsNullOrWhiteSpace(value)));

        throw new InvalidOperationException($"Publishing failed to start on all configured SRT hosts. {aggregated}".Trim());
    }

    /// <summary>
    /// A null AlternateHosts counts as empty. For Host " ingest1 " and alternates "INGEST1", "" and
    /// "ingest2", the result is "ingest1", "ingest2".
    /// </summary>
    internal static IReadOnlyList<string> BuildHostCandidates(PublishSessionDetails publishSession)
    {
        var hosts = new List<string>();
        AddCandidate(hosts, publishSession.Host);

        foreach (var host in publishSession.AlternateHosts ?? [])
        {
            AddCandidate(hosts, host);
        }

        return hosts;
    }

    /// <summary>
    /// Can be called at any time, including with nothing running. It kills ffmpeg and its child
    /// processes, then always disposes the handle and clears buffered output, even when the kill
    /// throws because the process exited in between.
    /// </summary>
    public void Stop()
    {
        if (_publishProcess is null)
        {
            return;
        }

        try
        {
            if (!_publishProcess.HasExited)
            {
                _publishProcess.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // ignore shutdown races
        }
        finally
        {
            DisposePublishProcess();
            ClearOutput();
        }
    }

    /// <summary>
    /// Launches ffmpeg for one host and makes it the held process. Arguments go through
    /// ArgumentList one element at a time, so the password and passphrase inside the URLs need no
    /// quoting.
    /// </summary>
    private void StartProcess(string ffmpegPath, CameraConnectionSettings camera, string outputUrl)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Reads RTSP over TCP and re-encodes video to H.264 with low-latency x264 settings and
        // yuv420p. Audio becomes 96 kbit/s mono AAC at 44.1 kHz, muxed as MPEG-TS into the SRT
        // output.
        var arguments = new[]
        {
            "-hide_banner",
            "-loglevel", "warning",
            "-rtsp_transport", "tcp",
            "-i", camera.BuildRtspUrl(),
            "-c:v", "libx264",
            "-preset", "veryfast",
            "-tune", "zerolatency",
            "-pix_fmt", "yuv420p",
            "-c:a", "aac",
            "-b:a", "96k",
            "-ac", "1",
            "-ar", "44100",
            "-f", "mpegts",
            outputUrl
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start ffmpeg publish process.");
        // The process is stored before any handler is attached, so the Exited check below compares
        // against it.
        _publishProcess = process;
        _publishProcess.OutputDataReceived += (_, eventArgs) => AppendOutput(eventArgs.Data);
        _publishProcess.ErrorDataReceived += (_, eventArgs) => AppendOutput(eventArgs.Data);
        // The exit code is read only while this process is still the field's: a late event may find
        // the field already holding the next host's process, or this one disposed, and then no code
        // is shown.
        _publishProcess.Exited += (_, _) =>
        {
            int? exitCode = ReferenceEquals(process, _publishProcess) ? process.ExitCode : null;
            OnStatusChanged(exitCode == 0
                ? "Publish process exited normally."
                : $"Publish process exited with code {exitCode}. {GetRecentOutputSummary()}".Trim());
        };
        // Event raising and asynchronous line reading start only after all handlers are attached.
        // Reading both pipes keeps ffmpeg from stalling on a full buffer.
        _publishProcess.EnableRaisingEvents = true;
        _publishProcess.BeginOutputReadLine();
        _publishProcess.BeginErrorReadLine();
    }

    /// <summary>
    /// Builds the SRT caller URL for one host, carrying the session's latency value and the
    /// URL-escaped secret as passphrase. It uses a 16-byte key length and enforced encryption, so a
    /// link forms only when both sides use a matching passphrase.
    /// </summary>
    private static string BuildOutputUrl(string host, PublishSessionDetails publishSession)
    {
        return $"srt://{host}:{publishSession.Port}?mode=caller&transtype=live&latency={publishSession.LatencyMs}&passphrase={Uri.EscapeDataString(publishSession.Secret)}&pbkeylen=16&enforced_encryption=1";
    }

    /// <summary>
    /// Releases the handle and clears the field without killing the process.
    /// </summary>
    private void DisposePublishProcess()
    {
        if (_publishProcess is null)
        {
            return;
        }

        _publishProcess.Dispose();
        _publishProcess = null;
    }

    /// <summary>
    /// Trims the host and skips null or blank values. It keeps the first spelling of a host,
    /// compared without case, and the Any scan makes each add linear in the list length.
    /// </summary>
    internal static void AddCandidate(ICollection<string> hosts, string? host)
    {
        var normalized = (host ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (!hosts.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            hosts.Add(normalized);
        }
    }

    /// <summary>
    /// Runs ffmpeg -protocols and throws unless some line of its stdout or stderr equals srt after
    /// trimming, compared without case.
    /// </summary>
    private async Task EnsureSrtSupportAsync(string ffmpegPath, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-protocols");

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Unable to start ffmpeg for capability detection.");
        await process.WaitForExitAsync(cancellationToken);

        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = await process.StandardError.ReadToEndAsync(cancellationToken);
        var combined = $"{output}\n{error}";
        // Only a line naming the srt protocol itself counts as support; srtp does not.
        if (!combined.Split('\n').Any(line => line.Trim().Equals("srt", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Installed FFmpeg build does not support SRT publishing.");
        }
    }

    /// <summary>
    /// A null line marks end of stream and is ignored, as are blank lines. Lines mentioning error,
    /// fail, srt or rtsp, in any case, are also forwarded as "FFmpeg:" status text.
    /// </summary>
    private void AppendOutput(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        lock (_outputLock)
        {
            _recentOutput.Enqueue(message.Trim());
            // Caps the buffer at 12 by dropping the oldest lines.
            while (_recentOutput.Count > 12)
            {
                _recentOutput.Dequeue();
            }
        }

        if (message.Contains("error", StringComparison.OrdinalIgnoreCase)
            || message.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || message.Contains("srt", StringComparison.OrdinalIgnoreCase)
            || message.Contains("rtsp", StringComparison.OrdinalIgnoreCase))
        {
            OnStatusChanged($"FFmpeg: {message.Trim()}");
        }
    }

    private string GetRecentOutputSummary()
    {
        lock (_outputLock)
        {
            if (_recentOutput.Count == 0)
            {
                return string.Empty;
            }

            // Up to the last four lines of the twelve buffered, joined with " | ". The empty
            // result is trimmed away by callers.
            return string.Join(" | ", _recentOutput.TakeLast(4));
        }
    }

    private void ClearOutput()
    {
        lock (_outputLock)
        {
            _recentOutput.Clear();
        }
    }

    private void OnStatusChanged(string message)
    {
        // Blank messages are dropped, so raised status text is never empty.
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusChanged?.Invoke(this, message);
        }
    }
}
