/*
 * Plays a file through ffmpeg's ebur128 filter in real time and keeps the latest momentary,
 * short-term, integrated, loudness-range and true-peak values. Start first calls Stop, so only one
 * process runs at a time, then reads stderr on a background task and updates the fields under the
 * lock. Snapshot copies all five fields under that same lock so they are read together. Stop
 * cancels the reader, kills the process tree and resets the fields to their floors.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MediaMetricSharp.Services;

/// <summary>Loudness EBU R128 ao vivo: ffmpeg -re -ss &lt;pos&gt; ebur128, parseia M/I/LRA/S/TPK.</summary>
public sealed class LoudnessEngine
{
    private static readonly Regex RxM = new(@"\bM:\s*(-?\d+(?:\.\d+)?|-?inf)", RegexOptions.Compiled);
    private static readonly Regex RxS = new(@"\bS:\s*(-?\d+(?:\.\d+)?|-?inf)", RegexOptions.Compiled);
    private static readonly Regex RxI = new(@"\bI:\s*(-?\d+(?:\.\d+)?|-?inf)", RegexOptions.Compiled);
    private static readonly Regex RxLRA = new(@"\bLRA:\s*(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
    private static readonly Regex RxTPK = new(@"\bTPK:\s*(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);

    private readonly object _lock = new();
    /// <summary>
    /// These starting values match the reset in Stop.
    /// </summary>
    public double M = -70, S = -70, I = -70, LRA = 0, TP = -99;
    private Process? _proc;
    private CancellationTokenSource? _cts;

    public (double m, double s, double i, double lra, double tp) Snapshot()
    {
        lock (_lock) return (M, S, I, LRA, TP);
    }

    public void Start(string path, double startSec)
    {
        Stop();
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "info" };
        // The seek is added only above 0.05 s and comes before -i, so it applies to the input;
        // 12.34567 is written as "12.346".
        if (startSec > 0.05) { args.Add("-ss"); args.Add(startSec.ToString("0.###", CultureInfo.InvariantCulture)); }
        // -re reads the input at its native rate, so the readings follow playback.
        args.Add("-re");
        args.Add("-i"); args.Add(path);
        args.Add("-af"); args.Add("ebur128=peak=true");
        args.Add("-f"); args.Add("null");
        args.Add("-");

        var psi = new ProcessStartInfo(Native.Ffmpeg)
        {
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        _cts = new CancellationTokenSource();
        var tok = _cts.Token;
        // If the start fails, no reader is started and the values stay as Stop reset them.
        try { _proc = Process.Start(psi); } catch { _proc = null; return; }
        // The loop keeps its own reference, because Stop sets _proc to null.
        var p = _proc;
        _ = Task.Run(() =>
        {
            try
            {
                string? line;
                while (!tok.IsCancellationRequested && (line = p!.StandardError.ReadLine()) != null)
                {
                    lock (_lock)
                    {
                        // A line read before Stop must not overwrite the values that Stop reset.
                        if (tok.IsCancellationRequested) break;
                        M = ReadValue(RxM, line, M);
                        S = ReadValue(RxS, line, S);
                        I = ReadValue(RxI, line, I);
                        LRA = ReadValue(RxLRA, line, LRA);
                        TP = ReadValue(RxTPK, line, TP);
                    }
                }
            }
            catch { }
        }, tok);
    }

    internal static double ReadValue(Regex rx, string ln, double cur)
    {
        var mt = rx.Match(ln);
        if (!mt.Success) return cur;
        var s = mt.Groups[1].Value;
        // "-inf" maps to -70, matching the reset floor, and a line without a match keeps the
        // current value.
        return s.Contains("inf") ? -70 : double.Parse(s, CultureInfo.InvariantCulture);
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        // Kill(true) ends the whole process tree.
        try { if (_proc is { HasExited: false }) _proc.Kill(true); } catch { }
        // Frees the process handle and its stderr pipe, which Process.Dispose alone leaves open.
        _proc?.StandardError.Dispose(); _proc?.Dispose();
        _proc = null;
        lock (_lock) { M = S = I = -70; LRA = 0; TP = -99; }
    }
}
