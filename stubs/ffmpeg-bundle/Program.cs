// Stand-in for ffmpeg.exe and ffprobe.exe of the Windows FFmpeg bundle, which can't be had here.
// One managed program, copied under both names: it replaces itself (execv, so the process id and
// the redirected output stay the same) with Debian's /usr/bin/ffmpeg or /usr/bin/ffprobe.
using System.Runtime.InteropServices;

internal static class Program
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string?[] argv);

    private static int Main(string[] args)
    {
        var tool = "/usr/bin/" + Path.GetFileNameWithoutExtension(typeof(Program).Assembly.Location);
        execv(tool, new[] { tool }.Concat(args).Append(null).ToArray());
        Console.Error.WriteLine($"execv {tool} failed with errno {Marshal.GetLastWin32Error()}.");
        return 127;
    }
}
