using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MediaMetricSharp.Services;

/// <summary>
/// VU ao vivo: um ffmpeg -re por vídeo que passa astats por canal (RMS_level) e imprime os níveis
/// via ametadata. Leitura em thread dedicada (sem UI).
/// </summary>
public sealed class VuEngine
{
    public const double Floor = -60.0;
    /// <summary>
    /// Sixteen slots map one-to-one to merged channels 1..16; Snapshot returns a copy so callers
    /// never share the array.
    /// </summary>
    private readonly double[] _levels = new double[16];
    private readonly object _lock = new();
    private Process? _proc;
    private CancellationTokenSource? _cts;

    /// <summary>Canais das faixas iniciais que totalizam ≤16 canais.</summary>
    public int ActiveChannels { get; private set; }

    // [Parsed_astats_N @ 0x...] Channel: 2\nastats.2.RMS_level=-16.222055
    private static readonly Regex Rx = new(@"astats\.(\d+)\.RMS_level=(-?(?:inf|\d+(?:\.\d+)?))", RegexOptions.Compiled);

    public double[] Snapshot()
    {
        lock (_lock) { return (double[])_levels.Clone(); }
    }

    public void Start(string path, double startSec, List<(int track, int ch)> tracks)
    {
        Stop();
        // Só as faixas que CABEM em 16 canais, pela ordem original — a faixa que estoura o limite não é alocada.
        var take = new List<int>(); int total = 0;
        foreach (var (trk, ch) in tracks)
        {
            // A track that would exceed 16 channels ends selection, but the first track is always
            // taken, even when it alone exceeds 16.
            if (take.Count > 0 && total + ch > 16) break;
            take.Add(trk); total += ch;
            if (total >= 16) break;
        }
        if (take.Count == 0) { return; }
        // Capped at 16 because a single track may bring more channels than there are slots.
        ActiveChannels = Math.Min(16, total);

        // amerge só com várias faixas — uma faixa passa direto, sem amerge.
        string chain = take.Count == 1
            ? $"[0:a:{take[0]}]astats=metadata=1:reset=1:measure_perchannel=RMS_level:measure_overall=none,ametadata=mode=print[a]"
            : string.Concat(take.Select(i => $"[0:a:{i}]")) + $"amerge=inputs={take.Count},"
              + "astats=metadata=1:reset=1:measure_perchannel=RMS_level:measure_overall=none,ametadata=mode=print[a]";

        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "info" };
        if (startSec > 0.05) { args.Add("-ss"); args.Add(startSec.ToString("0.###", CultureInfo.InvariantCulture)); }
        args.Add("-re");
        args.Add("-i"); args.Add(path);
        args.Add("-filter_complex"); args.Add(chain);
        args.Add("-map"); args.Add("[a]");
        args.Add("-f"); args.Add("null"); args.Add("-");

        var psi = new ProcessStartInfo(Native.Ffmpeg)
        {
            RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        _cts = new CancellationTokenSource();
        var tok = _cts.Token;
        try { _proc = Process.Start(psi); } catch { _proc = null; return; }
        var p = _proc;
        _ = Task.Run(() =>
        {
            try
            {
                string? line;
                while (!tok.IsCancellationRequested && (line = p!.StandardError.ReadLine()) != null)
                    foreach (Match m in Rx.Matches(line))
                    {
                        // astats numbers channels from 1, so channel 1 goes to slot 0; indices
                        // outside 1..16 are dropped.
                        int idx = int.Parse(m.Groups[1].Value) - 1;
                        string raw = m.Groups[2].Value;
                        // Silence ("inf") is stored as -120, below Floor, so it reads as fully
                        // off.
                        double v = raw.Contains("inf") ? -120.0 : double.Parse(raw, CultureInfo.InvariantCulture);
                        // A level read before Stop is dropped, so Stop's reset stands.
                        if (idx >= 0 && idx < 16) lock (_lock) { if (!tok.IsCancellationRequested) _levels[idx] = v; }
                    }
            }
            catch { }
        }, tok);
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { if (_proc is { HasExited: false }) _proc.Kill(true); } catch { }
        // Frees the process handle and its stderr pipe, which Process.Dispose alone leaves open.
        _proc?.StandardError.Dispose(); _proc?.Dispose();
        _proc = null;
        // All slots go to -120 so stale levels do not remain after stopping or before the first
        // readings.
        lock (_lock) { for (int i = 0; i < 16; i++) _levels[i] = -120.0; }
    }
}
