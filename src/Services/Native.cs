using System.Diagnostics;
using System.IO;
using System.Text;

namespace MediaMetricSharp.Services;

/// <summary>Localiza ffmpeg/ffprobe embarcados e roda processos, capturando stdout/stderr.</summary>
public static class Native
{
    private static string? _ffmpeg;
    private static string? _ffprobe;

    public static string Ffmpeg => _ffmpeg ??= Find("ffmpeg.exe");
    public static string Ffprobe => _ffprobe ??= Find("ffprobe.exe");

    /// <summary>Caminho de um asset embarcado, procurado a partir da pasta do executável.</summary>
    public static string Asset(string name) => Find(name);

    private static string Find(string name)
    {
        // sobe até 6 níveis a partir da pasta do executável (ex.: bin/Debug/<fw>/)
        var dir = AppContext.BaseDirectory;
        // At most six directories are tried, from the executable's folder upward, stopping at the
        // root.
        for (int i = 0; i < 6 && dir != null; i++)
        {
            var c = Path.Combine(dir, name);
            if (File.Exists(c)) return c;
            // The trailing separator is trimmed so GetDirectoryName returns the parent and not the
            // same folder.
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        }
        // With no bundled copy found, the bare name leaves resolution to the process launcher.
        return name; // confia no PATH
    }

    /// <summary>Roda um executável capturando stdout/stderr; usa ArgumentList (sem code injection).</summary>
    public static async Task<(int code, string stdout, string stderr)> RunAsync(string exe, string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = new Process { StartInfo = psi };
        var so = new StringBuilder();
        var se = new StringBuilder();
        // Output is read asynchronously on both pipes, so a full stderr buffer cannot block the
        // child while stdout is read.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) so.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) se.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Waiting for exit ensures the buffered output handlers have finished before the strings
        // are read.
        await p.WaitForExitAsync();
        return (p.ExitCode, so.ToString(), se.ToString());
    }
}
