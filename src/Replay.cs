using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MacClipper.Win;

/// <summary>
/// The rolling capture. Once armed, ffmpeg records the whole desktop into a ring of one-second
/// H.264 segments in a temporary buffer folder; a save joins the newest of them into an .mp4.
/// </summary>
public sealed class Replay : IDisposable
{
    // Enough one-second segments for the longest clip, 120 s, beside the one still being written.
    const int Ring = 125;
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    public static string ClipsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "Mac Clipper");

    Process? _capture;
    string? _buffer;
    string? _captureError;
    string _lastSave = "";

    public int Fps { get; set; } = 60;
    public int LengthSeconds { get; set; } = 30;
    public bool Armed => _capture != null;
    public bool Saving { get; private set; }

    public string Status =>
        _capture == null ? "Capture stopped."
        : _capture.HasExited ? "Capture failed: " + (_captureError ?? "ffmpeg exited.")
        : $"Recording at {Fps} FPS · {Math.Min(CompleteSegments().Count, 120)} s buffered{_lastSave}";

    public void Arm()
    {
        if (_capture != null) return;
        _buffer = Directory.CreateTempSubdirectory("macclipper-").FullName;
        _captureError = null;
        _lastSave = "";
        // Windows grabs its desktop with gdigrab; elsewhere the X server stands in for it.
        string[] input = OperatingSystem.IsWindows()
            ? ["-f", "gdigrab", "-framerate", $"{Fps}", "-i", "desktop"]
            : ["-f", "x11grab", "-framerate", $"{Fps}", "-i", Environment.GetEnvironmentVariable("DISPLAY") ?? ":0"];
        _capture = FFmpeg([.. input,
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-force_key_frames", "expr:gte(t,n_forced)",
            "-f", "segment", "-segment_time", "1", "-segment_wrap", $"{Ring}", "-reset_timestamps", "1",
            Path.Combine(_buffer, "seg%03d.ts")]);
        _capture.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _captureError = e.Data; };
        _capture.BeginErrorReadLine();
    }

    public void Stop()
    {
        if (_capture == null) return;
        try { _capture.Kill(); _capture.WaitForExit(); }
        catch (InvalidOperationException) { }   // it had already exited
        _capture.Dispose();
        _capture = null;
        try { Directory.Delete(_buffer!, true); }
        catch (IOException) { }
        _buffer = null;
    }

    public void Dispose() => Stop();

    /// <summary>Sets the rate; while armed the capture starts again at it, with a new buffer.</summary>
    public void ApplyFps(int n)
    {
        Fps = n;
        if (!Armed) return;
        Stop();
        Arm();
    }

    public async Task<string?> SaveClipAsync()
    {
        // Newest first, so the clip takes the last LengthSeconds; the concat list wants oldest first.
        var parts = CompleteSegments().Take(LengthSeconds).Reverse().ToList();
        if (_buffer == null || parts.Count == 0)
        {
            _lastSave = " · Nothing saved: no full second is buffered yet.";
            return null;
        }
        Saving = true;
        try
        {
            var list = Path.Combine(_buffer, "clip.txt");
            await File.WriteAllLinesAsync(list, parts.Select(p => $"file '{p}'"));
            Directory.CreateDirectory(ClipsFolder);
            var path = Path.Combine(ClipsFolder, $"Clip {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
            using var join = FFmpeg(["-f", "concat", "-safe", "0", "-i", list, "-c", "copy", path]);
            var error = await join.StandardError.ReadToEndAsync();
            await join.WaitForExitAsync();
            if (join.ExitCode != 0)
            {
                _lastSave = " · Couldn’t save the clip: " + error.Trim();
                return null;
            }
            _lastSave = " · Saved " + Path.GetFileName(path);
            return path;
        }
        finally { Saving = false; }
    }

    public void ExcludeWindow(IntPtr h)
    {
        if (h != IntPtr.Zero && OperatingSystem.IsWindows()) SetWindowDisplayAffinity(h, WDA_EXCLUDEFROMCAPTURE);
    }

    // Newest first. The newest file is the segment ffmpeg is still writing, so it is left out.
    List<string> CompleteSegments() =>
        _buffer == null ? []
        : new DirectoryInfo(_buffer).GetFiles("seg*.ts")
            .OrderByDescending(f => f.LastWriteTimeUtc).Skip(1).Select(f => f.FullName).ToList();

    static Process FFmpeg(string[] args)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in (string[])["-hide_banner", "-loglevel", "error", "-nostdin", "-y", .. args]) start.ArgumentList.Add(a);
        return Process.Start(start)!;
    }

    [DllImport("user32.dll")]
    static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
}
