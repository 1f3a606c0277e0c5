/*
 * Finds the ffmpeg executable on PATH, falling back to the bare name so that starting the process
 * reports the missing program.
 */
namespace AndroidCam.Core.Video;

public static class FfmpegLocator
{
    public static string FindFfmpegExecutable() => FindOnPath(OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg") ?? "ffmpeg";

    public static string? FindOnPath(string fileName)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, fileName);
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }
}
