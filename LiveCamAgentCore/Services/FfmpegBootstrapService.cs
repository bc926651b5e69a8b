/*
 * Makes sure ffmpeg.exe and ffprobe.exe exist in a tools folder under local application data,
 * downloading a zip archive and copying both executables out of it when either is missing. An
 * environment variable can override the download location. The work happens in a unique temporary
 * folder that is removed afterwards whether or not installation succeeds.
 */
using System.IO.Compression;
using System.Net.Http;

namespace LiveCam.Agent.Core.Services;

public sealed class FfmpegBootstrapService
{
    private const string DefaultFfmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
    /// <summary>
    /// Shared by all downloads in the process.
    /// </summary>
    private static readonly HttpClient DownloadClient = new();

    public static string ToolsRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveCamAgent", "tools");

    public async Task<string> EnsureInstalledAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(ToolsRoot);
        var ffmpegPath = Path.Combine(ToolsRoot, "ffmpeg.exe");
        var ffprobePath = Path.Combine(ToolsRoot, "ffprobe.exe");
        // Both must exist; if only one does, the archive is fetched again and both are
        // overwritten.
        if (File.Exists(ffmpegPath) && File.Exists(ffprobePath))
        {
            return ToolsRoot;
        }

        var ffmpegUrl = Environment.GetEnvironmentVariable("LIVECAM_AGENT_FFMPEG_URL") ?? DefaultFfmpegUrl;
        var tempRoot = Path.Combine(Path.GetTempPath(), $"livecam-agent-ffmpeg-{Guid.NewGuid():N}");
        var zipPath = Path.Combine(tempRoot, "ffmpeg.zip");
        var extractRoot = Path.Combine(tempRoot, "extract");
        Directory.CreateDirectory(tempRoot);

        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering it; the block
            // closes the file before extraction.
            using (var response = await DownloadClient.GetAsync(ffmpegUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                using var fileStream = File.Create(zipPath);
                using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                await responseStream.CopyToAsync(fileStream, cancellationToken);
            }

            ZipFile.ExtractToDirectory(zipPath, extractRoot);

            // The executables may sit in any nested folder of the archive; the first match is
            // taken.
            var ffmpegSource = Directory.GetFiles(extractRoot, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
            var ffprobeSource = Directory.GetFiles(extractRoot, "ffprobe.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (ffmpegSource is null || ffprobeSource is null)
            {
                throw new InvalidOperationException("Downloaded FFmpeg bundle did not contain ffmpeg.exe and ffprobe.exe.");
            }

            File.Copy(ffmpegSource, ffmpegPath, overwrite: true);
            File.Copy(ffprobeSource, ffprobePath, overwrite: true);
            return ToolsRoot;
        }
        finally
        {
            try
            {
                // Cleanup errors are ignored so they don't replace the result or the original
                // exception.
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, recursive: true);
                }
            }
            catch
            {
            }
        }
    }
}
