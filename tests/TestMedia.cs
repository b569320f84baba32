using System.Diagnostics;
using System.Reflection;
using MediaMetricSharp.Services;
using Xunit;

namespace MediaMetricSharp.Tests;

/// <summary>Small media files made once per run with ffmpeg's lavfi sources, in a temp folder.</summary>
static class TestMedia
{
    static readonly string Dir = Directory.CreateTempSubdirectory("mms-").FullName;

    /// <summary>10 s: testsrc video 160x120 at 25 fps, a stereo track and a mono track of steady tones.</summary>
    public static readonly Lazy<string> Av = new(() => Make("av.mkv",
        "-f", "lavfi", "-i", "testsrc=d=10:s=160x120:r=25", "-f", "lavfi", "-i", "sine=f=440:d=10",
        "-f", "lavfi", "-i", "sine=f=1000:d=10", "-filter_complex", "[1][2]amerge=inputs=2[st]",
        "-map", "0:v", "-map", "[st]", "-map", "2:a", "-c:v", "mpeg4", "-c:a", "flac"));

    public static string Make(string name, params string[] args)
    {
        var path = Path.Combine(Dir, name);
        // Run off xunit's sync context, so the blocking wait cannot starve the continuation it waits for.
        var (code, _, err) = Task.Run(() => Native.RunAsync(Native.Ffmpeg, ["-nostdin", "-v", "error", "-y", .. args, path])).Result;
        Assert.True(code == 0, err);
        return path;
    }

    /// <summary>Polls until the condition holds, as ffmpeg -re meters in real time.</summary>
    public static bool Within(double seconds, Func<bool> ok)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok()) { if (DateTime.UtcNow > end) return false; Thread.Sleep(100); }
        return true;
    }

    /// <summary>
    /// Stops a meter while its reader holds a line and waits for the meter's lock, as when Stop falls
    /// between a read and its write; then checks that Stop closed ffmpeg's stderr pipe.
    /// </summary>
    public static void StopMidLine(object engine, Action stop)
    {
        object Field(string name) => engine.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(engine)!;
        var err = ((Process)Field("_proc")).StandardError.BaseStream;
        lock (Field("_lock")) { Thread.Sleep(500); stop(); }
        Thread.Sleep(300);
        Assert.Throws<ObjectDisposedException>(() => err.ReadByte());
    }
}
