/*
 * A WPF window that plays a chosen file through LibVLC and shows its ffprobe report beside live
 * loudness and per-channel level meters. Opening a file probes it, stops any current playback,
 * then loads it into the player and keeps the path and audio track list for the meters. Play
 * starts both meter engines at the player's current time, and pause or stop halts them. A 100 ms
 * timer runs Refresh, which redraws the readings from the engines' snapshots whether or not they
 * are running.
 */
using LibVLCSharp.Shared;
using MediaMetricSharp.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MediaMetricSharp;

/// <summary>Janela principal: player à esquerda, análise e medidores ao vivo à direita.</summary>
public partial class MainWindow : Window
{
    private readonly LibVLC _vlc = new();
    private readonly MediaPlayer _player;
    private readonly LoudnessEngine _loud = new();
    private readonly VuEngine _vu = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private string? _path;
    /// <summary>
    /// Each entry pairs an audio-relative track index with its channel count; it is handed to the
    /// VU engine on play.
    /// </summary>
    private List<(int track, int ch)> _tracks = new();

    public MainWindow()
    {
        InitializeComponent();
        _player = new MediaPlayer(_vlc);
        Video.MediaPlayer = _player;
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog();
        if (dlg.ShowDialog(this) != true) return;
        var m = await Ffprobe.ProbeAsync(dlg.FileName);
        // Returning here, before OnStop, leaves the current file playing when the new pick is not
        // media.
        if (m == null) { Report.Text = "Arquivo não reconhecido como mídia."; return; }
        OnStop(sender, e);
        _path = dlg.FileName;
        Report.Text = Ffprobe.Describe(m, _path);
        // Tracks are audio-relative indices, as in "0:a:N" and the report's FAIXA numbers.
        _tracks = m.Audio.Select((a, i) => (i, int.TryParse(MediaInfo.Str(a, "channels"), out var c) ? c : 0)).ToList();
        using var media = new Media(_vlc, _path);
        _player.Media = media;
    }

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        if (_path == null) return;
        if (_player.IsPlaying) { _player.Pause(); StopMeters(); return; }
        _player.Play();
        // Player time is in milliseconds and is clamped to zero, so meters start where playback
        // resumes, e.g. 12500 ms gives 12.5 s.
        double pos = Math.Max(0, _player.Time) / 1000.0;
        _loud.Start(_path, pos);
        _vu.Start(_path, pos, _tracks);
    }

    private void OnStop(object sender, RoutedEventArgs e)
    {
        _player.Stop();
        StopMeters();
    }

    private void StopMeters()
    {
        _loud.Stop();
        _vu.Stop();
    }

    private void Refresh()
    {
        var (m, s, i, lra, tp) = _loud.Snapshot();
        Loud.Text = $"M {m,6:0.0} LUFS   S {s,6:0.0} LUFS   I {i,6:0.0} LUFS\nLRA {lra,4:0.0} LU   TP {tp,6:0.0} dBTP";
        int n = _vu.ActiveChannels;
        // The bar list grows or shrinks to the engine's active channel count, each bar spanning
        // VuEngine.Floor up to 0.
        while (Vu.Children.Count < n)
            Vu.Children.Add(new ProgressBar { Minimum = VuEngine.Floor, Maximum = 0, Height = 8, Margin = new Thickness(0, 1, 0, 1) });
        if (Vu.Children.Count > n) Vu.Children.RemoveRange(n, Vu.Children.Count - n);
        var lv = _vu.Snapshot();
        // The snapshot can hold more slots than active channels, so only the first n are shown.
        for (int k = 0; k < n; k++) ((ProgressBar)Vu.Children[k]).Value = lv[k];
    }

    protected override void OnClosed(EventArgs e)
    {
        // Meters are stopped before the LibVLC objects are disposed.
        StopMeters();
        _player.Dispose();
        _vlc.Dispose();
        base.OnClosed(e);
    }
}
